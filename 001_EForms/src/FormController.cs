/*
 * Handles two follow-up actions after a form is submitted. EmailFormSubmission checks a
 * comma-separated recipient list and fetches the submission PDF and its form data. It builds an
 * HTML message from the start event of the form's first routing step, sends it synchronously with
 * the PDF attached, and maps failures to HTTP 400 or 410 responses. GetNextAssignedTask checks the
 * submit auth keys, then polls for the worker-instance history the submission created. It walks
 * the routing graph through next, parent and sibling instances until it finds a step assigned only
 * to the current user, and redirects there; otherwise it returns null.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.FormsModel.AttributeTokens;
using QuaraZo.Routing;
using E_Forms.Infrastructure;
using FormsResource.Properties;
using WebCommonCtrls;
using WebCommonCtrls.XML_Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Net;
using QuaraZo.FormsModel;

namespace E_Forms.Controllers
{
    public partial class FormController : _MasterController
    {
        /// <summary>
        /// Send submitted PDF to email recipients
        /// </summary>
        [HttpPost, MVCValidateAntiForgeryToken]
        public async Task<ContentResult> EmailFormSubmission(string authKey, string submitAuthKey, string EmailRecipients)
        {
            // Created before the try so the finally block can always dispose it, even when
            // validation throws before any PDF data is attached.
            var attachmentData = new AttachmentData();
            try
            {
                string[] emailRecipientsArray = EmailRecipients.ToLower().Split(',').Select(r => r.Trim()).ToArray();
                // Every address is checked before any PDF or email work is done, so a single bad
                // entry stops the whole request.
                foreach (var email in emailRecipientsArray)
                {
                    //check for email typo in recipient
                    if (!Regex.IsMatch(email, @"^[a-zA-Z0-9`~!#\$%\^&\*_=\+\{}\|'/\?-]+(\.[a-zA-Z0-9`~!#\$%\^&\*_=\+\{}\|'/\?-]+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$"))
                    {
                        // The typo exception propagates to the outer catch, which marks it as a
                        // 400 and rethrows it; the offending address goes into the exception.
                        throw LFFormsExceptionFactory.Current.NewEmailTypoException(email);
                    }
                }

                // Email settings are loaded before the PDF so the message object exists to receive
                // recipients, content and attachments later on.
                var setting = cf_settings.GetSettingsConfig(FormsAppContext.Current);
                var em = EmailParam.GetEmailMessage(setting.setting);
                // The request's time zone id is passed to PDF generation and to token parsing, so
                // dates in the PDF and in the message body come out the same.
                var timezoneid = this.GetTimeZone().Id;
                //Get the PDF
                var result = await GetSubmissionPDFAndFormData(authKey, submitAuthKey, timezoneid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User), Thread.CurrentThread.CurrentCulture.Name);

                // The PDF bytes are wrapped in a pooled stream owned by attachmentData, which the
                // finally block releases.
                attachmentData.Data = RecyclableMemoryStreamHelper.Current.GetStream(result.AttachmentData);
                var data = result.FormData;
                var formtitle = data.formTitle.ToString();
                // A blank or whitespace-only title falls back to the localized "submitted form"
                // name, so the attachment never ends up named just ".pdf".
                if (string.IsNullOrWhiteSpace(formtitle))
                {
                    formtitle = Resources.STR_SUBMITTED_FORM;//set the name to submitted form if blank
                }
                // Titles are cut to their first 50 characters; a 70-character title keeps
                // characters 0 to 49, and ".pdf" is then appended.
                if (formtitle.Length > 50)
                {
                    formtitle = formtitle.Substring(0, 50);
                }
                attachmentData.Name = string.Format("{0}.pdf", formtitle);
                // we can get this for a completed submision if the entity exists else, we need to make the routing before we get this info
                var formId = data.formid.Value;
                // The first message step of the form supplies the start event whose message
                // content becomes the email body.
                var firstMessageStep = GetFirstMessageStartFromForm(_FormRepo.Find(formId));
                var rs = new RoutingStep(FormsAppContext.Current);
                // The step's JSON definition is deserialized into a flow object, and the cast
                // below requires that flow object to be a StartEvent.
                rs.DeserializeFlowObject(firstMessageStep.definition_json);
                var start = (StartEvent)rs.FlowObject;

                Int32 submitterSnapshotId, routingInstanceId, submitId;
                DateTime submitDate;
                // All four values come back from the submission data as loosely typed objects; if
                // any one of them fails to parse, the submission is treated as expired rather than
                // partly processed.
                if (!(int.TryParse(data.submitterSnapshotId.ToString(), out submitterSnapshotId) &&
                      int.TryParse(data.routingInstanceId.ToString(), out routingInstanceId) &&
                      int.TryParse(data.submitid.ToString(), out submitId) &&
                      DateTime.TryParse(data.submissionDate.ToString(), out submitDate)))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormExpired);
                }
                // The submitter's snapshot is used both to build the variable XML and as the user
                // context for token parsing.
                var snapshot = cf_user_snapshot.GetSnapshot(FormsAppContext.Current, submitterSnapshotId);
                var xmlGen = new VariableXMLGenerator(FormsAppContext.Current);
                // Builds the variable XML for this routing instance, form, submitter, submission
                // id and date; the message-content tokens are resolved against this XML.
                var xml = xmlGen.GenerateXml(routingInstanceId, new int?(formId), snapshot,new int?(submitId),new DateTime?(submitDate),null,-1).ToXmlDocument();
                string dateTimeFormat = Session["DefaultDateTimeFormat"] as string;
                // With no session format set, a fixed .NET pattern with a time zone offset is
                // used.
                if (dateTimeFormat == null)
                    dateTimeFormat = "M/d/yy hh:mm:ss tt zzz";
                else //convert to date time format used by .net - replace M with m, Y with y
                    dateTimeFormat = dateTimeFormat.Replace('D', 'd').Replace('Y', 'y').Replace("a", "tt") + " zzz";

                // The already validated, lower-cased and trimmed array is used here, not the raw
                // input string.
                em.EmailRecipients = emailRecipientsArray;
                // processId falls back to 0 when the step has no process or the process has no
                // bp_id; the same id is passed to the error exceptions below.
                var processId = firstMessageStep.cf_bp_processes != null ? (firstMessageStep.cf_bp_processes.bp_id ?? 0) : 0;
                var processName = cf_business_processes.GetBusinessProcessNameByBpId(FormsAppContext.Current, processId);
                new QuaraZo.FormsModel.AttributeTokens.AttributeTokenParsingInfo(AttributeTokenParsingMode.RuntimeParsing, firstMessageStep.step_id, routingInstanceId, processId, processName);
                // Placeholder {0} holds the subject line as the HTML title, {1} the start event's
                // message with tokens resolved and encoded, and {2} the localized footnote.
                em.EmailContent = string.Format(//Message
                    "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">" +
                    "<html xmlns=\"http://www.w3.org/1999/xhtml\">" +
                    "<head>" +
                    "<meta http-equiv=\"Content-Type\" content=\"text/html;charset=utf-8\"/>" +
                    "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\"/>" +
                    "<title>{0}</title>" +
                    "</head>" +
                    "<body>" +
                    "<span style=\"font-size: 16px\">{1}</span>" +
                    "<br/>" +
                    "<br/>" +
                    "<br/>" +
                    "<span style=\"font-size: 13px\">{2}</span>" +
                    "</body>" +
                    "</html>",
                    string.Format(Resources.STR_EMAIL_FORMSUBMISSION_SUBJECT, data.process_name),
                    AttributeToken.Current.ParseTokensEncoded(xml, start.MsgContent, snapshot.cf_users, false, timezoneid),
                    Resources.STR_EMAIL_FORMSUBMISSION_FOOTNOTE);
                // The attachment list holds only the generated PDF; the stream inside it is still
                // disposed by this method's finally block.
                em.Attachments = new List<AttachmentData>() { attachmentData };
                // The subject uses the same format and process name as the HTML title, so the two
                // always match.
                em.EmailTitle = string.Format(Resources.STR_EMAIL_FORMSUBMISSION_SUBJECT, data.process_name);

                // Lets the delivery factory retry failed sends itself before the call below
                // reports a failure.
                em.AutoRetryWithinFactory = true;

                // Delivery failures are sorted into specific form errors here, before the outer
                // catch marks them as a bad request.
                try
                {
                    // Synchronous delivery means any SMTP failure reaches this catch, not a
                    // background handler.
                    EmailDeliverFactory.Current.DeliverEmailSync(FormsAppContext.Current, em);
                }
                catch (Exception e)
                {
                    //if email delivery fails, we want to show custom error
                    Response.TrySkipIisCustomErrors = true;
                    // An invalid-recipient error already carries the right code and message, so it
                    // is rethrown without being wrapped.
                    if (e is LFFormsException && ((LFFormsException)e).GetErrorCode().Equals(FormsErrorCode.EmailInvalidRecipient))
                    {
                        //we can show the correct error if we are sure recipients are not valid, but send error in other case
                        throw;
                    }
                    else
                    {
                        // An SMTP recipient rejection becomes an invalid-recipient error that
                        // carries the raw recipient string the caller sent.
                        if (e is System.Net.Mail.SmtpFailedRecipientException)
                        {
                            e = LFFormsExceptionFactory.Current.NewException(
                                processId,
                                FormsErrorCode.EmailInvalidRecipient,
                                EmailRecipients
                            );
                        }
                        else
                        {
                            // Any other delivery failure becomes a generic delivery-failure error
                            // for the process.
                            e = LFFormsExceptionFactory.Current.NewException(
                                processId,
                                FormsErrorCode.EmailDeliveryFailure
                            );
                        }
                        ((Exception)e).SetHttpStatusCode(System.Net.HttpStatusCode.BadRequest);
                        // The wrapped exception goes on to the outer catch, which sets the 400
                        // status again and rethrows.
                        throw e;
                    }
                }

            }

            catch (Exception e)                      
            {
                // An expired submission gets its own response: status 410 with a small JSON body
                // holding the localized message, and then the response is ended.
                if (e is LFFormsException && (e as LFFormsException).GetErrorCode() == FormsErrorCode.SubmissionExpired)
                {
                    // Without this, IIS could replace the JSON error body with its own custom
                    // error page.
                    Response.TrySkipIisCustomErrors = true;
                    Response.StatusCode = 410;
                    Response.Write(string.Format("{{ \"msg\":\"{0}\" }}", Resources.ERR_SUBMISSION_EXPIRED));
                    Response.End();
                }
                // Every other failure, including the recipient and delivery errors mapped above,
                // is tagged with HTTP 400 before it propagates.
                e.SetHttpStatusCode(System.Net.HttpStatusCode.BadRequest);
                throw e;
            }
            finally
            {
                //dispose - msg handler disposes it in an interval
                CommonUtility.IgnoreExceptions(() => attachmentData.Dispose());
            }

            // Reached only when the email was sent; the serializer turns an empty anonymous object
            // into "{}".
            JavaScriptSerializer js = new JavaScriptSerializer();
            var ret = new { };
            // The length limit is raised to the maximum, which has no effect on the size of an
            // empty object.
            js.MaxJsonLength = int.MaxValue;

            // Success is shown only by an empty JSON object; the client learns of failures through
            // the status codes set above.
            return JsonContent(js.Serialize(ret));
        }

        /// <summary>
        /// After submitting a form, users should be redirected to the next task.
        /// </summary>
        public ActionResult GetNextAssignedTask(string authKey, string submitAuthKey, bool IsFromIframe, string oldRoutingResumeId, int tries, bool LoadNextFormOutsideInbox, bool IsOutsideInbox)
        {
            // Only a logged-in user identity can own the next task, so anonymous callers get null
            // at once.
            var lfIdent = HttpContext.User.Identity as ObnevioIdentity;
            if (lfIdent == null)//not logged in
                return null;

            var formdata = new FormDataSet();
            QuaraZo.EntityModels.cf_form_submissions sub = null;
            // Errors from the auth check are ignored on purpose; sub then stays null and the
            // method returns null.
            CommonUtility.IgnoreExceptions(() =>//could throw if guests have been disabled
            {
                int timeElapsed;
                // The check may wait for the submission itself; its time budget is tries times 4,
                // in the same units it reports back in timeElapsed.
                sub = (QuaraZo.EntityModels.cf_form_submissions)VerifySubmitAuth(authKey, submitAuthKey, ObnevioIdentity.CreateCommonIdentity(HttpContext.User), out formdata, out timeElapsed, tries * 4);
                // Uses up part of the tries budget: with tries 5 and timeElapsed 9, tries drops by
                // 9 / 4 = 2 to 3, leaving less time for the later polling loops.
                tries -= timeElapsed / 4;
            });
            // No verified submission means there is nothing to follow through routing.
            if (sub == null)
                return null;
            try
            {
                // historiesToCheck is the frontier of worker instances still to look at;
                // historiesChecked holds instances already settled, so they are not queued again.
                var historiesToCheck = new HashSet<int>();
                var historiesChecked = new HashSet<int>();
                // A dedicated context is used so its persistence cache can be cleared between
                // polls without touching the shared request context.
                using (var entityContext = new FormsAppContext())
                {
                    QuaraZo.EntityModels.cf_bp_worker_instance_history basehistory = null;
                    // Polls up to tries times 4 times, 500 ms apart: with tries 3 that is 12
                    // attempts, or about 6 seconds, while the routing engine writes the history
                    // for this submission.
                    for (var i = 0; i < tries * 4 && basehistory == null; i++)
                    {
                        // A memoized lookup would keep returning the same cached miss, which is
                        // why the context is reset after each failed attempt.
                        basehistory = QuaraZo.EntityModels.cf_bp_worker_instance_history.GetHistoryBySubmissionIdMemoize(entityContext, sub.submission_id);
                        if (basehistory == null)
                        {
                            Thread.Sleep(500);
                            // Reinitializing ensures that any previous context we obtained is cleared,
                            // allowing this thread to check for new history content.
                            entityContext.ClearPersistenceContext();
                            // Clear then initialize, in that order, so the next lookup reads fresh
                            // data from the store.
                            entityContext.InitializePersistenceContext();
                        }
                        else
                        {
                            // Charges the time spent to the budget: a hit at i equal to 9 takes 2
                            // off tries, which shortens the graph walk below.
                            tries -= i / 4;
                        }
                    }
                    if (basehistory == null)
                    {
                        // Gives up when the routing engine never recorded a history within the
                        // budget.
                        FormsLoggingService.Current.LogDebugInfo(entityContext, "No history was found", "GetNextAssignedTask");
                        return null;
                    }
                    else
                    {
                        // The walk starts from the instance linked to this submission's history.
                        historiesToCheck.Add(basehistory.instance_id);
                    }
                    QuaraZo.EntityModels.cf_bp_worker_instnc_to_resume resume = null;
                    //We don't want to break because we need to wait for their conditional branches to return
                    for (int j = 0; j < tries * 2 && historiesToCheck.Count > 0; j++)
                    {
                        // Set when this pass changes the frontier, so the walk restarts over the
                        // updated set.
                        bool checkedHistory = false;

                        //check parallel, inclusive an others
                        foreach (var currHistory in historiesToCheck.ToList())
                        {
                            var currInst = QuaraZo.EntityModels.cf_bp_worker_instances.GetProcessWorkerInstanceById(entityContext, currHistory);
                            // Category 1 means the instance has moved on. It is Done at an
                            // ordinary step (not a parallel or inclusive join), or it waits on a
                            // timer or event, and its next instances are already known.
                            if (currInst.cf_bp_worker_instances_next != null &&
                                (
                                (currInst.status == QuaraZo.EntityModels.RoutingInstanceStatus.Done && //for exclusive 
                                    currInst.cf_bp_steps.step_type != "para-con" && currInst.cf_bp_steps.step_type != "incl-con") || //while for para and inclusvie we wait until the join i.e it is not in this collection
                                currInst.status == QuaraZo.EntityModels.RoutingInstanceStatus.TimerPending ||
                                currInst.status == QuaraZo.EntityModels.RoutingInstanceStatus.PendingOnEvent
                                )
                                )
                            {
                                // Only instances whose next steps already exist are replaced by
                                // them; otherwise this one stays in the frontier to be polled
                                // again.
                                var currNextIds = currInst.cf_bp_worker_instances_next.Select(newinstance => newinstance.instance_id).ToList();
                                if (currNextIds.Count > 0)
                                {
                                    FormsLoggingService.Current.LogDebugInfo(entityContext, $"Removing History cat 1 id: {currHistory.ToString()} reason: {currInst.status.ToString()}", "GetNextAssignedTask");
                                    historiesChecked.Add(currHistory);
                                    if (historiesToCheck.Remove(currHistory))
                                    {
                                        checkedHistory = true;
                                    }
                                    // Each successor is queued once; ids already settled or
                                    // already queued are skipped.
                                    foreach (var currToAdd in currNextIds)
                                    {
                                        if (!historiesChecked.Contains(currToAdd) && !historiesToCheck.Contains(currToAdd))
                                        {
                                            historiesToCheck.Add(currToAdd);
                                            checkedHistory = true;
                                            FormsLoggingService.Current.LogDebugInfo(entityContext, $"Adding History cat 1 id: {currToAdd.ToString()} parent: {currHistory.ToString()}", "GetNextAssignedTask");
                                        }
                                    }
                                }
                            }
                            // Category 2 covers instances that are not assigned and parallel or
                            // inclusive joins that are Done; these are settled and their
                            // neighbours are looked at instead.
                            if (currInst.status == QuaraZo.EntityModels.RoutingInstanceStatus.NotAssigned ||
                                (currInst.status == QuaraZo.EntityModels.RoutingInstanceStatus.Done && (currInst.cf_bp_steps.step_type == "para-con" || currInst.cf_bp_steps.step_type == "incl-con"))
                                )
                            {
                                if (historiesToCheck.Remove(currHistory))
                                {
                                    checkedHistory = true;
                                    historiesChecked.Add(currHistory);
                                    FormsLoggingService.Current.LogDebugInfo(entityContext, $"Removing History cat 2 id: {currHistory.ToString()} reason: {currInst.status.ToString()}", "GetNextAssignedTask");
                                     // Join may affirm preceding splits after processing, necessitating further history review
                                    if (currInst.cf_bp_worker_instances_parent != null && !historiesToCheck.Contains(currInst.cf_bp_worker_instances_parent.instance_id))
                                    {
                                        historiesToCheck.Add(currInst.cf_bp_worker_instances_parent.instance_id);
                                        checkedHistory = true;
                                        FormsLoggingService.Current.LogDebugInfo(entityContext, $"Adding History cat 2 id: {currInst.cf_bp_worker_instances_parent.instance_id.ToString()} parent: {currHistory.ToString()}", "GetNextAssignedTask");
                                    }
                                    else if (currInst.cf_bp_worker_instances_next != null)
                                    {
                                        //Inclusive splits introduce multiple exclusive gateways following them, meaning we need to account for all the condition branches this could lead to and check to see if it's finished.
                                        foreach (var currnext in currInst.cf_bp_worker_instances_next.ToList())
                                        {
                                            // Successors are queued only once, using the same
                                            // checks as in category 1.
                                            if (!historiesChecked.Contains(currnext.instance_id) && !historiesToCheck.Contains(currnext.instance_id))
                                            {
                                                historiesToCheck.Add(currnext.instance_id);
                                                checkedHistory = true;
                                                FormsLoggingService.Current.LogDebugInfo(entityContext, $"Adding History cat 2 id: {currnext.instance_id.ToString()} next: {currHistory.ToString()}", "GetNextAssignedTask");
                                            }
                                        }
                                    }
                                }
                            }
                            // Stops this pass at the first change so the next pass starts from the
                            // updated frontier.
                            if (checkedHistory)//start checking with new histories
                                break;
                        }
                        // End of Checking for inclusive, parallel and other unlisty things
                        if (checkedHistory)//start checking with new histories
                        {
                            // Progress gives a short pause, and the round does not count against
                            // the tries budget.
                            Thread.Sleep(200);
                            j--;//don't use a timeout
                            continue;
                        }
                        //Start checking for more standard items
                        var checkedNegativeHistory = false;
                        // Category 1 and 2 made no change in this round, so the remaining
                        // instances are checked for a task or a dead end.
                        foreach (var currHistory in historiesToCheck.ToList())
                        {
                            var currInst = QuaraZo.EntityModels.cf_bp_worker_instances.GetProcessWorkerInstanceById(entityContext, currHistory);
                            bool removedHistory = false;
                            switch (currInst.status)
                            {
                                // An Assigned instance is a candidate for the next task, but only
                                // if it is owned by the current user alone.
                                case QuaraZo.EntityModels.RoutingInstanceStatus.Assigned:
                                    resume = QuaraZo.EntityModels.cf_bp_worker_instnc_to_resume.GetInstanceResumedByWorkerIntanceId(entityContext, currHistory);
                                    if (resume != null && resume.cf_bp_instance_approvers != null)
                                    {
                                        // Exactly one approver, whose snapshot SID matches the
                                        // caller. With more approvers, the task could go to
                                        // someone else.
                                        if (resume.cf_bp_instance_approvers.Count == 1 &&//no prefetching, no possibility to fetch other task assigned users
                                            resume.cf_bp_instance_approvers.Any(ia => ia.cf_user_snapshot != null && ia.cf_user_snapshot.sid == lfIdent.SID))
                                        {
                                            FormsLoggingService.Current.LogDebugInfo(entityContext, $"Found Next {resume.resume_id}", "GetNextAssignedTask");
                                            // The redirect target depends on context: outside the
                                            // inbox, from an iframe, on a mobile user agent, or
                                            // the default approval view. They are checked in that
                                            // order.
                                            if (LoadNextFormOutsideInbox || IsOutsideInbox)
                                            {
                                                return RedirectToAction("AVSubmission", "Form", new { resumeId = resume.resume_id, loadNextFormOutsideInboxPage = "true" });
                                            }
                                            else if (IsFromIframe)
                                            {
                                                return RedirectToAction("AVSubmission", "Form", new { IsTaskFromInboxIframe = true, oldrrid = resume.resume_id, instanceId = resume.cf_bp_worker_instances.bp_instance_id, oldRoutingResumeId = string.IsNullOrEmpty(oldRoutingResumeId) ? "0" : oldRoutingResumeId });
                                            }
                                            else if (IsMobileUserAgent)//redirect to mobile
                                            {
                                                // The mobile client routes on a hash fragment, so
                                                // the query is appended to the URL by hand rather
                                                // than passed as route values.
                                                return Redirect(Url.Action("MobileTasks", "Home") +
                                                    $"#/list/item?resumeId={resume.resume_id}&instanceId={resume.cf_bp_worker_instances.bp_instance_id}&poolName=tasks_owned");
                                            }
                                            else
                                            {
                                                return RedirectToAction("Approval", "Form", new { readOnly = true, resumeId = resume.resume_id, oldRoutingResumeId = string.IsNullOrEmpty(oldRoutingResumeId) ? "0" : oldRoutingResumeId });
                                            }
                                        }
                                        else
                                        {
                                            // The step belongs to someone else or to a group, so
                                            // this branch of the walk is dropped.
                                            FormsLoggingService.Current.LogDebugInfo(entityContext, $"Next step not owned count {resume.cf_bp_instance_approvers.Count.ToString()}", "GetNextAssignedTask");
                                            removedHistory = true;//for now we should just remove the current processing history
                                        }
                                    }
                                    //we don't want personal user tasks or errors in here rn - these are normally found in the inbox for human steps
                                    if (currInst.cf_bp_steps.step_type == "catchEvent" ||
                                        currInst.cf_bp_steps.step_type == "timer")
                                    {
                                        removedHistory = true;
                                        FormsLoggingService.Current.LogDebugInfo(entityContext, $"Removing History cat 3 reason: {currInst.cf_bp_steps.step_type.ToString()}", "GetNextAssignedTask");
                                    }
                                    break;
                                case QuaraZo.EntityModels.RoutingInstanceStatus.NotAssigned:
                                case QuaraZo.EntityModels.RoutingInstanceStatus.Error:
                                    // An error on this instance or on its parent points to a
                                    // failed branch, so the process's other assigned instances
                                    // become candidates.
                                    var invoker = currInst.cf_bp_worker_instances_parent;
                                    if ((invoker != null && invoker.status == QuaraZo.EntityModels.RoutingInstanceStatus.Error) ||
                                        (currInst.status == QuaraZo.EntityModels.RoutingInstanceStatus.Error))
                                    {
                                        // We sleep to avoid a possible race condition where multiple callers ask for status on a closing instance - with current implementation, any one of 
                                        // which the first to finish will set the instance to an error state where it can then be fetched by the next thread to call.
                                        Thread.Sleep(1000);
                                        // Every Assigned instance of the same process instance is
                                        // added, which lets the walk reach tasks on other
                                        // branches.
                                        foreach (var err in
                                            QuaraZo.EntityModels.cf_bp_worker_instances.GetProcessWorkerInstanceList(entityContext, currInst.bp_instance_id).
                                                Where(tocheck => tocheck.status == QuaraZo.EntityModels.RoutingInstanceStatus.Assigned))
                                        {
                                            historiesToCheck.Add(err.instance_id);
                                            FormsLoggingService.Current.LogDebugInfo(entityContext, $"Adding History cat 4 id: {err.instance_id.ToString()}", "GetNextAssignedTask");
                                        }
                                    }
                                    // Not-assigned and error instances are always dropped after
                                    // their siblings are queued.
                                    removedHistory = true;
                                    FormsLoggingService.Current.LogDebugInfo(entityContext, $"Removing History cat 4 reason: {currInst.status.ToString()}", "GetNextAssignedTask");
                                    break;
                                case QuaraZo.EntityModels.RoutingInstanceStatus.UserCanceled:
                                    // A step cancelled by the user can never become the caller's
                                    // next task.
                                    removedHistory = true;
                                    FormsLoggingService.Current.LogDebugInfo(entityContext, $"Removing History cat 5 reason: {currInst.status.ToString()}", "GetNextAssignedTask");
                                    break;
                            }
                            // Instances with any other status stay in the frontier and are checked
                            // again in the next round.
                            if (removedHistory)
                            {
                                // Dropping a dead end counts as progress: the round is given back
                                // and the frontier is walked again at once.
                                historiesToCheck.Remove(currHistory);
                                historiesChecked.Add(currHistory);
                                j--;//don't use a timeout
                                checkedNegativeHistory = true;
                                break;//start checking with new histories
                            }
                        }
                        // Nothing changed in this round, so the method waits and reloads the
                        // context; these rounds are the only ones that use up the tries budget.
                        if (!checkedNegativeHistory)
                        {
                            Thread.Sleep(1000);
                            // Reinitializing ensures that any previous context we obtained is cleared,
                            // allowing this thread to check for new history content.
                            entityContext.ClearPersistenceContext();
                            // Clear then initialize, the same as in the history poll, so that
                            // status changes made by the routing engine can be seen.
                            entityContext.InitializePersistenceContext();
                            continue; // Giving a chance to recheck the states. We don't want to break because we need
                                      // to wait for their conditional branches to return
                        }
                        else
                        {
                            // A short pause after dropping a dead end before the next round
                            // starts.
                            Thread.Sleep(200);
                        }
                    }
                }
            }
            catch (Exception) { }
            // Reached when the budget runs out, the frontier empties or an exception occurs; the
            // null result means there is no redirect.
            FormsLoggingService.Current.LogDebugInfo(FormsAppContext.Current, "Didn't find next step", "GetNextAssignedTask");
            return null;
        }
    }
}
