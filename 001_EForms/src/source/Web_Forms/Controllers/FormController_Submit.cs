/*
 * Handles the POST of a filled-in form. It first loads the routing state stored under the
 * request's uqid, then works out whether the post is a draft or save or a full submission, and
 * runs the captcha, honeypot and authorization checks. A draft or save is persisted through the
 * Submit view model. A full submission is turned into a routing request, written to a backup file
 * and handed to FormsTaskFactory to be routed. After that it chooses a response: the next assigned
 * task, a redirect, or a thanks page. Failures become tenant public errors or friendly error
 * views, and ClearMemory(uqid) runs in the finally block on every exit.
 */
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.FormsValidation.FieldValidators;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.Routing;
using Obnevio.PushNotificationService.SharedContracts.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using WebCommonCtrls;

namespace E_Forms.Controllers
    {
    public partial class FormController : _MasterController
        {
        #region Submit
        /// <summary>
        /// Request validation is switched off for this action, so posted field values reach the
        /// handler as they were sent.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult Submit( FormCollection collection )
            {
            // routingRequestAttribute must be with a valid uqid
            string uqid = Request[ "uqid" ];

            // Declared outside the try so that the outer catch can tag the exception with them;
            // both stay 0 if the failure happens before they are set.
            int instanceId = 0;
            int businessProcessId = 0;

            // The whole collection is logged before any check runs, so rejected posts are recorded
            // as well.
            LogSubmittedForm( collection );
            try
                {
                // Reads formid straight from the request, apart from the form id held in the uqid
                // data set; a missing or non-numeric value leaves the flag below unset.
                if ( !String.IsNullOrEmpty( Request[ "formid" ] ) )
                    {
                    int requestFormId;
                    if ( int.TryParse( Request[ "formid" ], out requestFormId ) &&
                        this._FormRepo.GetFormTypeByFormId( requestFormId ) != FormType.Default )
                        {
                        // Flags the current request in HttpContext.Items for any form whose type
                        // is not Default; the flag lasts only for this request.
                        HttpContext.Items[ "DisableRetainUserData" ] = "true";
                        }
                    }
                // this should never happen
                string action = Request.Form[ "action" ] ?? "";
                // A comma means several values came in under "action", because form collections
                // join repeated keys with commas. A joined value that contains the save-draft
                // constant becomes that constant, and if it also contains the save constant the
                // next line replaces it with save. Any other joined value is left as it is.
                if ( action.Contains( "," ) )
                    {
                    action = action.Contains( FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT ) ? FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT : action;
                    action = action.Contains( FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE ) ? FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE : action;
                    }
                // True for both save draft and plain save. It selects the counter, skips the
                // captcha check, switches off next-task loading and decides whether the draft save
                // is audited.
                bool isSaveDraft = action == FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT || action == FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE;

                if ( isSaveDraft )
                    {
                    PerformanceCounterService.Current.Increment( FormsPerformanceCounterType.SavedTaskSubmitted );
                    }
                else
                    {
                    PerformanceCounterService.Current.Increment( FormsPerformanceCounterType.CompletedOrSavedTaskSubmitted );
                    }

                // The nullable fields below are read with .Value. If one is missing, an
                // InvalidOperationException is thrown and the outer catch handles it.
                FormDataSet uqidDataSet = this.RetrieveFormDataFromUqid( uqid );
                string resumeId = uqidDataSet.routingResumeId.NullSafeToString();
                if ( uqidDataSet.routingInstanceId != null )
                    instanceId = uqidDataSet.routingInstanceId.Value;

                int formId = uqidDataSet.formid.Value;
                int submitId = uqidDataSet.submitid.Value;
                int processId = uqidDataSet.processId.Value;
                bool isLocked = uqidDataSet.IsLocked.Value;
                int workerInstanceId = uqidDataSet.workerInstanceId.Value;
                int stepId = uqidDataSet.xstep.HasValue ? uqidDataSet.xstep.Value : 0;
                int? prevSubmissionId = uqidDataSet.prev_submission_id;
                bool isPayment = uqidDataSet.enablePayment.HasValue && uqidDataSet.enablePayment.Value;
                // Zero means no routing instance exists yet, so this is a new submission rather
                // than a task; VerifyAuthentication receives this value.
                bool isSubmit = instanceId == 0;
                bool isPaymentInUserTask = isPayment && uqidDataSet.paymentInUserTask.HasValue && uqidDataSet.paymentInUserTask.Value;
                // disable save draft feature if user is in user task and payment is required.
                if ( isPaymentInUserTask )
                    {
                    // Only action changes here; isSaveDraft stays true, so the model is built as a
                    // draft submission with the save action, and the draft email path is skipped.
                    if ( string.Equals( action, FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT ) )
                        {
                        action = FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE;
                        }
                    }
                // Deleted or archived processes are filtered out, so they come back as null and
                // raise BusinessProcessNotFound.
                cf_business_processes businessProcess = this._BusinessRepo.GetBusinessProcessByProcessIdMemoize( processId, bp => bp.is_deleted != 1 && bp.is_archived != 1 );
                if ( businessProcess == null )
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog( FormsErrorCode.BusinessProcessNotFound );
                cf_bp_steps step = cf_bp_steps.GetStepById( FormsAppContext.Current, processId, stepId );
                // step is null when stepId is 0 or not found, and then the step is treated as not
                // auto-offline.
                var isAutoOffline = step != null && step.auto_offline == 1;

                // The captcha is checked only for full submissions on steps that are not
                // auto-offline; drafts and saves never need it.
                if ( !isSaveDraft && ( !isAutoOffline ) )
                    {
                    // Check whether recaptcha is needed and validate the recaptcha, otherwise throw a validator error
                    if ( uqidDataSet.isReCaptchaNeeded == true && !this.HasValidReCaptcha( collection ) )
                        {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog( FormsErrorCode.CaptchaVerificationError );
                        }
                    }

                // The role is checked at tenant scope for the resolved bp_id and passed into
                // VerifyAuthentication.
                bool isInUsersGroup = LfFormsRoles.Current.IsUserInRole( FormsAppContext.Current, FormsBusinessProcessRole.InstantiateProcess, businessProcess.bp_id, TenantScope.Tenant );

                // Set here so that the catches further down can tag errors with the process id.
                businessProcessId = businessProcess.bp_id;
                try
                    {
                    // A false result ends the action with a null result, which MVC treats as an
                    // empty result; ClearMemory still runs.
                    if ( !VerifyAuthentication( businessProcess, isInUsersGroup, isSubmit ) )
                        {
                        return null;
                        }
                    }
                catch ( LFFormsException authEx )
                    {
                    // Only the unauthorized-instantiate code is audited; every auth exception is
                    // rethrown to the outer catch.
                    if ( authEx.GetErrorCode() == FormsErrorCode.UnauthorizedSubmitInstantiateProcess )
                        {
                        AuditNewSubmissionNoAuthority( businessProcess, step, isSaveDraft, authEx.GetErrorCode() );
                        }
                    throw;
                    }


                // __validator acts as a honeypot field, and any non-empty value rejects the post.
                // The outer catch checks for this message so that it is not replaced by a public
                // error.
                if ( !string.IsNullOrEmpty( Request[ "__validator" ] ) )
                    {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog( FormsErrorCode.HoneyPotCapture );
                    }
                var modelSubmit = new Models.ViewModels.Form.Submit( processId: processId,
                                                              formId: formId,
                                                              submissionId: submitId,
                                                              routingInstanceId: instanceId,
                                                              action: action,
                                                              isDraftSubmission: isSaveDraft,
                                                              isDemo: FormController.GlobalLicenseFeatures.IsDemo,
                                                              workerInstanceId: workerInstanceId,
                                                              prev_submissionId: prevSubmissionId,
                                                              StepId: stepId,
                                                              routingResumeId: resumeId,
                                                              isLocked: isLocked );

                Models.ViewModels.Form.RetrievedFormData singleData = new Models.ViewModels.Form.RetrievedFormData();
                // Passed by ref into RetrieveDataFromForm, which can add payment attributes that
                // the form data itself lacks; these are merged back in later.
                List<QuaraZo.DataObjects.SubmissionAttributeData> pymtRequestableList = new List<QuaraZo.DataObjects.SubmissionAttributeData>();
                // Any non-empty DisconnectAfterSubmit value counts as set.
                bool disconnectAfterSubmit = !string.IsNullOrEmpty( Request[ "DisconnectAfterSubmit" ] );
                try
                    {
                    try
                        {
                        // Only the task-inbox unauthorized code is audited before the exception is
                        // rethrown.
                        modelSubmit.Initialize( Request );
                        }
                    catch ( LFFormsException newEx )
                        {
                        if ( (int)newEx.GetErrorCode() == (int)FormsErrorCode.UnauthorizedUserSubmitActionInTaskInbox )
                            {
                            AuditUserTaskNoAuthority( isSaveDraft, resumeId, action, Request.Form[ "comments" ], newEx.GetErrorCode() );
                            }
                        throw;
                        }

                    // A case-insensitive compare, unlike the exact == checks used elsewhere on
                    // action.
                    bool isSave = String.Compare( action, FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE, true ) == 0;
                    if ( modelSubmit.IsDraft || isSave )
                        {
                        singleData = modelSubmit.RetrieveDataFromForm( Request, uqidDataSet, ref pymtRequestableList, true );
                        modelSubmit.CheckToSaveToDB( singleData.RetrievedData );
                        // The null-conditional covers a draft read that returns no RetrievedData;
                        // the submit branch dereferences it directly.
                        modelSubmit.SaveSubmissionChoices( singleData.RetrievedData?.ChoiceDataSet );

                        // A pure draft emails its resume link to draft_email when one was given
                        // and the client stays connected. A save instead releases the worker
                        // instance.
                        if ( isSave == false )
                            {
                            var theSubmission = (cf_form_submissions)modelSubmit.CurrentSubmission;
                            if ( !disconnectAfterSubmit && !string.IsNullOrEmpty( theSubmission.draft_email ) )
                                modelSubmit.SendNotificationEmails( Request, theSubmission.draft_email, uqidDataSet );
                            }
                        else
                            {
                            modelSubmit.ReleaseWorkerInstanceToResume();
                            }
                        // Auto-offline steps also publish a task save-draft notification for the
                        // stored submission.
                        if ( isAutoOffline )
                            {
                            (new FormsModel.DomainServices.DraftNotificationService()).SendTaskDraftNotification(
                                modelSubmit.SubmissionId, resumeId, formId, FormsTopic.Task.SaveDraft, modelSubmit.CurrentSubmission.cf_user_snapshot );
                            }
                        // A disconnecting client is answered by throwing FormSubmitted; the
                        // catch-all below releases the worker instance and passes it on to the
                        // outer catch. For drafts, DraftLocation is greet plus a resume path; for
                        // example, form 12 with submission 345 adds "form/resume/12/345". A host
                        // email override replaces greet entirely, including the "//" suffix.
                        if ( disconnectAfterSubmit )
                            {
                            var greet = GetHostHelper.GetHost( FormsAppContext.Current, Request ) + "//";
                            string hostEmailOverride = FormsAppContext.Current.OptionRepository.GetFormsHostEmailOverride();
                            if ( !string.IsNullOrEmpty( hostEmailOverride ) )
                                {
                                greet = hostEmailOverride;
                                }
                            LFFormsException newEx = LFFormsExceptionFactory.Current.NewException( FormsErrorCode.FormSubmitted );
                            if ( !isSave )
                                {
                                newEx.Data[ "DraftLocation" ] = greet +
                                                                "form/resume/" +
                                                                formId.ToString() +
                                                                "/" +
                                                                modelSubmit.SubmissionId.ToString();
                                }

                            throw newEx;
                            }
                        }
                    else
                        {
                        try
                            {
                            // The full-submission read passes false where the draft read passes
                            // true, and the uqid is then stamped on the header data.
                            singleData = modelSubmit.RetrieveDataFromForm( Request, uqidDataSet, ref pymtRequestableList, false );
                            singleData.RetrievedData.HeaderData.SubmissionUniqueId = uqid;
                            modelSubmit.SaveSubmissionChoices( singleData.RetrievedData.ChoiceDataSet );

                            // alreadySubmitted stops the same uqid data from being routed twice; a
                            // repeat gets the invalid-resubmit error view.
                            if ( uqidDataSet.alreadySubmitted == false )
                                {
                                var req = modelSubmit.CreateRoutingRequest( singleData.RetrievedData );
                                req.AuditEventInfo = new QuaraZo.DataObjects.AuditEventInfo()
                                    {
                                    UserAgent = HttpContext.Request.UserAgent,
                                    ServerName = DnsUtil.GetFQDN()
                                    };

                                if ( isPayment )
                                    {
                                    // ToDictionary keys the form's attributes by MemberPath, so a
                                    // payment entry is added only when the form has no attribute
                                    // with that path; on a clash the form's value wins.
                                    Dictionary<string, QuaraZo.DataObjects.SubmissionAttributeData> dictMemberPath2SubAttributeData = singleData.RetrievedData.AttributeDataSet
                                                                                                                                                          .ToDictionary( i => i.MemberPath );
                                    foreach ( var item in pymtRequestableList )
                                        {
                                        if ( !dictMemberPath2SubAttributeData.ContainsKey( item.MemberPath ) )
                                            {
                                            dictMemberPath2SubAttributeData.Add( item.MemberPath, item );
                                            }
                                        }
                                    req.paymentParams = SetPaymentRequestParams( collection, uqidDataSet, dictMemberPath2SubAttributeData.Values.ToArray() );
                                    }
                                // write before instantiation to have a backup if instantiation fails.
                                RoutingRequestToFile.WriteRoutingRequestToFile( req, true );

                                // When there is no ExistingSubmission but an id was already
                                // assigned, that submission row is deleted before routing starts.
                                if ( modelSubmit.ExistingSubmission == null && modelSubmit.SubmissionId > 0 )
                                    {
                                    FormsAppContext.Current.SubmissionRepository.Delete( modelSubmit.SubmissionId );
                                    }

                                // Runs on the request thread before the task starts, so anything
                                // it throws still reaches the catches below.
                                modelSubmit.CheckRoutingService();

                                // The task receives curSub, a DeepClone of req, rather than req
                                // itself; StartNew's result is not awaited here.
                                QuaraZo.DataObjects.RoutingRequestParameters curSub = req.DeepClone();
                                FormsTaskFactory.StartNew<FormsAppContext>( () =>
                                {
                                // Names the thread only if it has no name yet, because a thread's
                                // name can be set once.
                                if ( Thread.CurrentThread.Name == null ) Thread.CurrentThread.Name = "Submit";
                                modelSubmit.ProcessRouting( curSub );
                                } );

                                // Setting this flag makes a later post with the same data take the
                                // resubmit branch.
                                uqidDataSet.alreadySubmitted = true;
                                }
                            else
                                {
                                return View( "Error", new Error( FormsResource.Properties.Resources.ERR_INVALID_RESUBMIT_FORM, "" ) );
                                }

                            }
                        catch ( Exception )
                            {
                            // The rethrown exception is then matched by the catches below, which
                            // also call ReleaseWorkerInstanceToResume.
                            modelSubmit.ReleaseWorkerInstanceToResume();
                            throw;
                            }
                        }
                    }
                catch ( ValidatorErrorException vee )
                    {
                    // A draft that created a new submission has it removed, so a draft that failed
                    // validation leaves no row behind.
                    if ( modelSubmit.IsDraft && modelSubmit.HasExistingSubmission == false )
                        {
                        modelSubmit.RemoveNewSubmission();
                        }
                    modelSubmit.ReleaseWorkerInstanceToResume();
                    // Anonymous users get the original ValidatorErrorException rethrown after
                    // logging. Because that check comes first, the disconnect branch applies only
                    // to authenticated users, who get AnonymousFormValidatorError pointing back to
                    // the referrer. Everyone else gets the converted validation error.
                    LFFormsException validationError = modelSubmit.GetErrorMsgFromValidatorError( vee );
                    if ( HttpContext.User.Identity.IsAuthenticated == false )
                        {
                        FormsLoggingService.Current.HandleError( FormsAppContext.Current, validationError );
                        throw;
                        }
                    if ( disconnectAfterSubmit )
                        {

                        LFFormsException newEx = LFFormsExceptionFactory.Current.NewException( FormsErrorCode.AnonymousFormValidatorError );
                        newEx.Data[ "NewSubmissionLocation" ] = Request.UrlReferrer?.ToString();
                        throw newEx;
                        }
                    throw validationError;
                    }
                catch ( EndpointNotFoundException enfEx )
                    {
                    // When the routing endpoint cannot be reached, an error view is returned
                    // instead of rethrowing, so the outer catch is skipped.
                    modelSubmit.ReleaseWorkerInstanceToResume();
                    string publicError = string.Empty;
                    if ( HttpContext.User.Identity.IsAuthenticated == false )
                        {
                        // The tenant comes from an ObnevioIdentity if there is one, otherwise from
                        // the process resolved earlier.
                        int? tenantId = null;
                        if ( HttpContext.User.Identity is ObnevioIdentity )
                            {
                            tenantId = ( (ObnevioIdentity)HttpContext.User.Identity ).TenantId;
                            }
                        else if ( businessProcess != null )
                            {
                            tenantId = businessProcess.tenant_id;
                            }

                        publicError = this._OptionRepo.GetFormsOptionsMemoize( OptionKeys.STR_DEFAULT_PUBLIC_ERROR, true, "STR_DEFAULT_PUBLIC_ERROR", tenantId );
                        }
                    // Any partially written output is discarded before the error view renders.
                    HttpContext.Response.ClearContent();
                    enfEx.SetBpId( businessProcessId );
                    enfEx.SetInstanceId( instanceId );
                    FormsLoggingService.Current.HandleError( FormsAppContext.Current, enfEx );

                    // report error here and show user a friendly message
                    Error model = new Error( FormsResource.Properties.Resources.ERR_ROUTING_SERVICE_NOT_AVAILABLE, "", true );
                    // A tenant's configured public error replaces the default routing message,
                    // except on demo licenses.
                    if ( !string.IsNullOrEmpty( publicError ) && !FormController.GlobalLicenseFeatures.IsDemo )
                        {
                        model = new Error( FormsResource.ResourcesEx.GetString( publicError ), "", true );
                        }
                    return View( "Error", model );
                    }
                catch ( Exception )
                    {
                    modelSubmit.ReleaseWorkerInstanceToResume();
                    throw;
                    }


                // Reached only after a successful draft, save or routing start; it marks the
                // request as finished for later code in this request.
                HttpContext.Items[ "SubmissionFinished" ] = "true";
                // The step definition is deserialized to read its flow object's auto-load flags
                // and to audit draft saves.
                var definitionString = cf_bp_steps.GetDefinitionStringOfStepMemoize( FormsAppContext.Current, processId, stepId );
                RoutingStep routingStep = new RoutingStep( FormsAppContext.Current );
                routingStep.DeserializeFlowObject( definitionString, this._BusinessRepo.LastupdatedBPMemoize( businessProcessId ).Value );
                if ( isSaveDraft )
                    {
                    AuditDraftSave( routingStep, modelSubmit, businessProcessId );
                    }

                bool autoLoadNextTask = false;
                bool autoLoadNextTaskOutsideInbox = false;
                // Next-task loading applies only to full submissions, and the client can turn it
                // off with disableLoadNextFeature=true. A StartEvent supplies both flags, a
                // UserTask only AutoLoadNextForm, and any other flow object leaves both false.
                if ( !isSaveDraft && Request[ "disableLoadNextFeature" ] != "true" )
                    {
                    if ( routingStep.FlowObject as QuaraZo.Routing.StartEvent != null )
                        {
                        autoLoadNextTask = ( (QuaraZo.Routing.StartEvent)routingStep.FlowObject ).AutoLoadNextForm;
                        autoLoadNextTaskOutsideInbox = ( (QuaraZo.Routing.StartEvent)routingStep.FlowObject ).AutoLoadNextFormOutsideInbox;
                        }
                    else if ( routingStep.FlowObject as QuaraZo.Routing.UserTask != null )
                        {
                        autoLoadNextTask = ( (QuaraZo.Routing.UserTask)routingStep.FlowObject ).AutoLoadNextForm;
                        }
                    }
                ViewBag.submissionId = submitId;
                bool isMobileSubmission = false;
                bool isOutsideInbox = false;
                string urlReferrerPath = Request.UrlReferrer?.AbsolutePath;
                // The slash count is Length minus the length with "/" removed. For example,
                // "/Forms/" has 2 and is skipped, while "/Forms/form/submit" has 3 and is parsed.
                // A null referrer stops at the first operand before urlReferrerPath is used.
                if ( Request.UrlReferrer != null && urlReferrerPath.Length - urlReferrerPath.Replace( "/", "" ).Length != 2 )// To verify this is not port forwarding, urlReferrerPath.Length / "/" will be 2. only one "/" means http(s)://domain.com for example
                    {
                    string key;
                    string urlReferrerAction;
                    GetUrlReferrer( out key, out urlReferrerAction );
                    // The referrer action is compared case-insensitively.
                    isMobileSubmission = String.Compare( urlReferrerAction, "AVSUBMISSION", true ) == 0
                        || Request.RawUrl.Contains( "mobileFormIframe=true" ); // For vtl
                    isOutsideInbox = Request.UrlReferrer.PathAndQuery.Contains( "outsideInbox=true" );
                    }
                ActionResult nextTaskView = null;
                if ( autoLoadNextTask )
                    {
                    // The uqid data is stored again under the same authkey with a fresh
                    // showSubAuthKey GUID, so that GetNextAssignedTask can look it up; the retry
                    // count comes from the options.
                    ViewBag.authkey = Request[ "uqid" ];
                    uqidDataSet.showSubAuthKey = ViewBag.ShowSubAuthKey = Guid.NewGuid().ToString();
                    SessionVariables.Get( ViewBag.authkey, ObnevioIdentity.CreateCommonIdentity( HttpContext.User ) ).FormDataValues.AddFormDataValues( ViewBag.authkey, uqidDataSet, false );
                    int retries = ( new OptionRepository( FormsAppContext.Current ) ).GetGetNextAssignedTaskRetries();
                    nextTaskView = GetNextAssignedTask( ViewBag.authkey, ViewBag.ShowSubAuthKey, isMobileSubmission, resumeId, retries, autoLoadNextTaskOutsideInbox, isOutsideInbox );
                    if ( nextTaskView != null )
                        {
                        DisplayInformation( string.Format( instanceId == 0 ? FormsResource.Properties.Resources.STR_SUBMISSION_COMPLETED : FormsResource.Properties.Resources.STR_TASK_COMPLETED ) );
                        }
                    }
                // A found next task takes precedence over every other outcome below.
                if ( nextTaskView != null )
                    {
                    return nextTaskView;
                    }
                // handling for save
                if ( action == FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE )
                    {
                    DisplayInformation( FormsResource.Properties.Resources.STR_TASK_SAVED );
                    // The info query carries JSON, for example
                    // {"action":"<action>","submissionId":345}.
                    return Redirect( Url.Action( "Loading", "Home" ) + "?status=success&info={\"action\":\"" + action + "\",\"submissionId\":" + modelSubmit.SubmissionId.ToString() + "}" );
                    }
                // handling for OOB submission. show submitted text the view.
                if ( modelSubmit.HasMainProcessInstanceId() && !isOutsideInbox )
                    {
                    DisplayInformation( string.Format( instanceId == 0 ? FormsResource.Properties.Resources.STR_SUBMISSION_COMPLETED : FormsResource.Properties.Resources.STR_TASK_COMPLETED ) );
                    // The status query is added with "?" when the URL has no query yet and "&"
                    // otherwise; for example, "/done" becomes "/done?status=success&info=...", and
                    // "/done?a=1" becomes "/done?a=1&status=...".
                    if ( uqidDataSet.RedirectUrl != null && !string.IsNullOrEmpty( uqidDataSet.RedirectUrl ) )
                        {
                        string redirectURLwithSubId = uqidDataSet.RedirectUrl.ToString();
                        if ( !string.IsNullOrEmpty( redirectURLwithSubId ) )
                            {
                            string redirectURL = redirectURLwithSubId + ( redirectURLwithSubId.IndexOf( "?" ) == -1 ? "?" : "&" ) + "status=success" + "&info={\"action\":\"" + HttpUtility.UrlEncode( action ) + "\",\"submissionId\":" + modelSubmit.SubmissionId.ToString() + "}";
                            return Redirect( redirectURL );
                            }
                        }
                    // An empty rHash in the referrer query adds nothing; otherwise "#" followed by
                    // its value is appended to the inbox URL.
                    var queryCollection = HttpUtility.ParseQueryString( Request.UrlReferrer?.Query ?? string.Empty );
                    string redirectTo = Url.Action( "Inbox", "Home" ) + ( queryCollection[ "rHash" ] == "" ? "" : "#" + queryCollection[ "rHash" ] );
                    return Redirect( redirectTo );
                    }
                else // routing progressing, show loading page
                    {
                    // The payment attributes are merged into the form's attribute set using
                    // SubmissionAttributeDataComparer, so the thanks page shows both sets. A draft
                    // gets FalseNotCompleted and a submission gets TrueSubmitted.
                    var retrievedList = singleData.RetrievedData.AttributeDataSet.ToList();
                    singleData.RetrievedData.AttributeDataSet = retrievedList.Union( pymtRequestableList, new QuaraZo.DataObjects.SubmissionAttributeDataComparer() ).ToArray();
                    return Thanks( "Submit", formId, businessProcessId, modelSubmit.SubmissionId, modelSubmit.IsDraft ? (int)Thanks_MetaState.FalseNotCompleted : (int)Thanks_MetaState.TrueSubmitted, !string.IsNullOrEmpty( Request.Form[ "HideHeader" ] ), singleData.RetrievedData, uqidDataSet, Request.RawUrl.Contains( "mobileFormIframe=true" ), isOutsideInbox ); // For vtl
                    }
                }
            catch ( Exception ex )
                {
                // For anonymous users the tenant's public error is looked up, with the tenant
                // taken from the identity or from businessProcessId; that id is still 0 if the
                // failure happened before the process was resolved.
                string publicError = string.Empty;
                if ( HttpContext.User.Identity.IsAuthenticated == false )
                    {
                    int? tenantId = null;
                    if ( HttpContext.User.Identity is ObnevioIdentity )
                        {
                        tenantId = ( (ObnevioIdentity)HttpContext.User.Identity ).TenantId;
                        }
                    else
                        {
                        cf_business_processes bp = _BusinessRepo.GetBusinessProcessByBpIdMemoize( businessProcessId );
                        if ( bp != null )
                            {
                            tenantId = bp.tenant_id;
                            }
                        }

                    publicError = this._OptionRepo.GetFormsOptionsMemoize( OptionKeys.STR_DEFAULT_PUBLIC_ERROR, true, "STR_DEFAULT_PUBLIC_ERROR", tenantId );
                    }
                // The public error replaces the exception unless this is a demo license or the
                // message is the honeypot one; otherwise the original exception is tagged with the
                // ids. HttpRequestValidationException then becomes InvalidPost, and anything else
                // is rethrown with its stack kept.
                if ( !string.IsNullOrEmpty( publicError ) && !FormController.GlobalLicenseFeatures.IsDemo && ex.Message != FormsResource.Properties.Resources.ERR_HONEY_POT_CAPTURE )
                    {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog( instanceId, businessProcessId, FormsResource.ResourcesEx.GetString( publicError ), ex, FormsErrorCode.PublicRoutingError );
                    }
                else
                    {
                    ex.SetBpId( businessProcessId );
                    ex.SetInstanceId( instanceId );
                    }

                if ( ex is HttpRequestValidationException )
                    {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog( instanceId, businessProcessId, ex, FormsErrorCode.InvalidPost );
                    }
                else
                    {
                    throw;
                    }
                }
            finally
                {
                // Runs on every exit, including the early null return, the view returns and every
                // throw.
                ClearMemory( uqid );
                }
            }
        #endregion
        }
    }
