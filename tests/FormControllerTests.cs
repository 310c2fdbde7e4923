/*
 * Drives FormController and HomeController actions inside a hosted request, so each test sees the
 * ActionResult or the exception an action ends with. NewProcess seeds a process whose first step
 * maps to a two-field trigger form. It records the ids in fields that PostNewForm and the tests
 * read, so it has to run before either of them uses formId, stepId, processId or fieldId. Run
 * builds the HttpContext, the signed-in identity and the controller context, finds the action by
 * name and executes it with the given parameters. PostNewForm first stores a form data set in the
 * session under a fresh key, then posts that key to Submit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms.Controllers;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels.Form;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The form screens (FormController), run as MVC runs an action once the request reaches it.</summary>
    public class FormControllerTests : QueryServicesTestBase
    {
        /// <summary>
        /// Ids of the rows NewProcess saves, read after its last SaveChanges; fieldId is the
        /// required FullName field's id.
        /// </summary>
        private int formId, stepId, processId, fieldId;
        /// <summary>
        /// The user NewProcess creates; tests act as this user and find its snapshot by its sid.
        /// </summary>
        private cf_users submitter;

        /// <summary>A process started by a two-field form (a required name and a receipt), open to its submitter by a friendly name.</summary>
        private void NewProcess()
        {
            var db = app.GetPersistenceContext();
            submitter = User("submitter", "system administrator", "s");
            // The friendly_name has no space, unlike name, so friendly-name requests must use
            // "leave" + tag.
            var bp = new cf_business_processes { name = "leave " + tag, friendly_name = "leave" + tag, is_activated = 1, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow, date_updated = DateTime.UtcNow };
            var process = new cf_bp_processes { process_name = "leave " + tag, is_global = 1, is_activated = 1, tz_setting = "UTC", cf_business_processes = bp };
            // The step is flagged as first and its definition JSON sets IsDraftAllowed; the form
            // mapped to it below becomes the process's start form.
            var start = new cf_bp_steps { name = "Request", cf_bp_processes = process, step_type = "startEvent", step_sub_type = "message", is_firststep = 1, definition_json = "{\"__type\":\"startEvent\",\"IsDraftAllowed\":true}" };
            var form = new cf_forms { name = "leave form " + tag, title = "Leave " + tag, label_pos = "top", is_triggerform = 1, validation_level = ValidationLevel.Errors, date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow };
            process.cf_forms.Add(form);
            // Saving here gives the process its process_id, which each dataset row below copies;
            // without this save they would copy zero.
            db.cf_bp_step_form_mapping.Add(new cf_bp_step_form_mapping { cf_bp_steps = start, cf_forms = form });
            db.SaveChanges();
            // One fixed early date fills both date range columns of fields that set no range.
            var none = new DateTime(1900, 1, 1);
            foreach (var name in new[] { "FullName", "Receipt" })
            {
                var member = new member { name = name, parent_entity = new entity { name = name + tag, @namespace = "ns" } };
                // Positions count up from 1 in loop order: FullName is 1, text and required;
                // Receipt is 2, of type doc and optional.
                form.cf_fields.Add(new cf_fields { label = name, type = name == "Receipt" ? "doc" : "text", position = form.cf_fields.Count + 1, is_required = name == "FullName" ? 1 : 0,
                    range_datetime_min = none, range_datetime_max = none, cf_bp_dataset = new cf_bp_dataset { attribute_name = name, attribute_type = "text", process_id = process.process_id, member = member } });
            }
            // This second save gives the fields their ids, which fieldId then reads.
            db.SaveChanges();
            formId = form.form_id;
            stepId = start.step_id;
            processId = process.process_id;
            fieldId = form.cf_fields.Single(f => f.label == "FullName").field_id;
        }

        /// <summary>
        /// Runs <paramref name="action"/> of a FormController for a request of <paramref name="page"/> (posting <paramref name="body"/>) by <paramref name="user"/>;
        /// its result is what <paramref name="render"/> makes of it in the request (as a view would), if given.
        /// </summary>
        private object Run(cf_users user, string page, string action, IDictionary<string, object> parameters, string body = null, Controller controller = null, Func<object, object> render = null)
        {
            object result = null;
            // All the request's work happens inside the HostedRequest.Run callback; result is set
            // there and read once Run returns.
            HostedRequest.Run(() =>
            {
                // With a body, the request posts it as urlencoded form data in UTF-8 bytes;
                // without one, it has neither a content type nor a body.
                var http = new HttpContext(new HostedRequest(page, "", TextWriter.Null, body == null ? null : "application/x-www-form-urlencoded", body == null ? null : Encoding.UTF8.GetBytes(body)));
                // A null user gets an identity built from nulls; otherwise the identity carries
                // the username, sid, test tenant and user id.
                http.User = new GenericPrincipal(user == null ? new ObnevioIdentity(null, null, null) : new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id), new string[0]);
                http.Items["E_Forms.Infrastructure.FormsAppContext"] = new FormsAppContext();
                // Setting HttpContext.Current lets code that reads the static context see this
                // request.
                HttpContext.Current = http;
                // A controller passed in, such as the HomeController in the MySubmissions test,
                // replaces the default FormController.
                controller = controller ?? new FormController();
                controller.ControllerContext = new ControllerContext(new RequestContext(new HttpContextWrapper(http), new RouteData()), controller);
                controller.Url = new UrlHelper(controller.ControllerContext.RequestContext, RouteTable.Routes);
                var descriptor = new ReflectedControllerDescriptor(controller.GetType()).FindAction(controller.ControllerContext, action);
                try
                {
                    // Execute binds the action's arguments by name from the parameters dictionary,
                    // not from the posted body.
                    result = descriptor.Execute(controller.ControllerContext, parameters);
                    // render runs while the request is still current, so a view model that reads
                    // HttpContext.Current can still build its page.
                    result = render == null ? result : render(result);
                }
                catch (Exception ex)
                {
                    // Any exception becomes the result, so tests assert on its type or message
                    // instead of catching it.
                    result = ex;
                }
            });
            return result;
        }

        /// <summary>Posts <paramref name="fields"/> of the process's new start form to Submit, as its submitter, with the form's session opened as the form page opens it.</summary>
        private object PostNewForm(string fields)
        {
            // The same uqid keys the session's form data and goes into the posted body, so Submit
            // finds the data set stored here.
            string uqid = Guid.NewGuid().ToString();
            HostedRequest.Run(() =>
            {
                // A separate hosted request only opens the session, as the form page does before a
                // submit.
                HttpContext.Current = new HttpContext(new HostedRequest("form/submit", "", TextWriter.Null));
                // The data set names the form, process and start step, with no submission or
                // worker instance yet, unlocked, in new-form mode.
                SessionVariables.Get(uqid, null).FormDataValues.AddFormDataValues(uqid, new FormDataSet
                {
                    formid = formId, processId = processId, xstep = stepId, submitid = 0, workerInstanceId = 0, IsLocked = false, Timezone = "UTC",
                    FormMode = (int)FormsModel.SharedContracts.FormSetting.Mode.NewForm
                }, false);
            });
            // collection is an empty FormCollection; the fields arrive in the body, which carries
            // uqid, formid, stepid, the caller's fields and the empty hidden ignore fields.
            return Run(submitter, "form/submit", "Submit", new Dictionary<string, object> { { "collection", new FormCollection() } },
                "uqid=" + uqid + "&formid=" + formId + "&stepid=" + stepId + "&" + fields + "&HiddenFieldIgnore=&HiddenContainerIgnore=&__validator=");
        }

        [Fact]
        public void AFriendlyNameOpensTheProcessStartFormForItsSubmitter()
        {
            NewProcess();

            // The submitter asks for the process's friendly name, which is also the page
            // requested.
            var opened = Run(submitter, "leave" + tag, "CheckFriendlyName", new Dictionary<string, object> { { "FriendlyName", "leave" + tag } });

            var view = Assert.IsType<PartialViewResult>(opened);
            Assert.Equal("NewSubmission", view.ViewName);
            Assert.Equal(formId, Assert.IsType<NewSubmission>(view.Model).FormId);
        }

        [Fact]
        public void TheLandingPageOfAPublicLandingIsShownWithoutSignIn()
        {
            var db = app.GetPersistenceContext();
            // The landing's json_data holds only its type, PUBLIC.
            db.landing.Add(new landing { friendly_name = "public" + tag, name = "Public", json_data = "{\"type\":" + (int)QuaraZo.EntityModels.Repositories.LandingType.PUBLIC + "}" });
            db.SaveChanges();

            // A null user means the request carries no signed-in identity.
            var shown = Run(null, "form/Landing", "GetLandingPage", new Dictionary<string, object> { { "FriendlyName", "public" + tag } });

            // The failure message shows the result, which is the exception's text when the action
            // threw.
            Assert.True(shown is ViewResult, shown.ToString());
            Assert.Equal("Landing", ((ViewResult)shown).ViewName);
        }

        [Fact]
        public void ASubmissionWithItsRequiredFieldEmptyIsRefusedByTheFormsValidation()
        {
            NewProcess();
            // Only the action and an empty FullName value are posted.
            var refused = PostNewForm("action=Submit&Field" + fieldId + "=");

            Assert.Contains("Required", Assert.IsAssignableFrom<Exception>(refused).Message);
            // No main instance for the process shows that Submit refused before routing started
            // one.
            Assert.False(app.GetPersistenceContext().cf_bp_main_instances.Any(m => m.process_id == processId));
        }

        [Fact]
        public void ADraftSavedThroughTheFormIsListedAmongItsOwnersDrafts()
        {
            NewProcess();
            // A Draft action with a draft name; the email field stays empty and FullName gets a
            // value.
            var saved = PostNewForm("action=Draft&tfa_draftname=mine&tfa_emailadd=&Field" + fieldId + "=Ann");

            Assert.False(saved is Exception, saved.ToString());
            // UserRepository reads the drafts by sid; Single holds only if this post saved exactly
            // one draft for the submitter.
            var draft = Assert.Single(new Forms.Persistence.EntityFramework.Repositories.UserRepository(new TestAppContext()).GetDrafts(submitter.sid));
            Assert.Equal("mine", draft.draft_name);
            // its owner opens it from the drafts list
            var viewed = Run(submitter, "form/submission/draft/" + draft.submission_id, "ViewDraft", new Dictionary<string, object> { { "submissionid", draft.submission_id } });
            // When ViewDraft answers with a full ViewResult, its model is an Error, and the first
            // message line becomes the failure text.
            Assert.True(viewed is PartialViewResult, viewed is ViewResult view ? ((E_Forms.Models.ViewModels.Error)view.Model).Message_Line1.ToString() : viewed.ToString());
        }

        [Fact]
        public void ASavedDraftReopensForItsOwnerAndNotForAnotherUser()
        {
            NewProcess();
            var db = app.GetPersistenceContext();
            // The draft is written straight to the database with action Draft and the submitter's
            // snapshot, without going through the form.
            var draft = new cf_form_submissions { created_by = submitter.username, date_created = DateTime.UtcNow, action = "Draft", status = 1, step_id = stepId, process_id = processId,
                cf_user_snapshot = db.cf_user_snapshot.First(s => s.sid == submitter.sid), draft_name = "mine" };
            db.cf_submissions.Add(draft);
            db.SaveChanges();
            var parameters = new Dictionary<string, object> { { "formId", formId }, { "submissionId", draft.submission_id } };

            var reopened = Run(submitter, "form/resume", "Resume", parameters);
            // Another user, created here, asks for the same form and submission.
            var refused = Run(User("other", "system administrator", "s"), "form/resume", "Resume", parameters);

            Assert.True(reopened is PartialViewResult, reopened.ToString());
            Assert.Equal(draft.submission_id, Assert.IsType<ResumeSubmission>(((PartialViewResult)reopened).Model).SubmissionId);
            // The refusal comes back as the caught exception, carrying the DraftOfAnotherUser
            // error code.
            Assert.Equal(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.DraftOfAnotherUser, Assert.IsType<QuaraZo.CommonUtils.Exceptions.LFFormsException>(refused).GetErrorCode());
        }

        [Fact]
        public void TheTaskPageShowsItsApproverTheSubmittedValueAndThenTheTasksDraft()
        {
            NewProcess();
            var db = app.GetPersistenceContext();
            // The review step's definition names the submitter by sid as its approver and shows an
            // Approve button.
            var review = new cf_bp_steps { name = "Review", process_id = processId, step_type = "userTask",
                definition_json = "{\"__type\":\"userTask\",\"name\":\"Review\",\"approver\":[{\"tp\":\"u\",\"vl\":\"" + submitter.sid + "\"}],\"approveBtnSelected\":true,\"approveBtn\":\"Approve\"}" };
            db.cf_bp_step_form_mapping.Add(new cf_bp_step_form_mapping { cf_bp_steps = review, form_id = formId });
            db.cf_fields.Where(f => f.form_id == formId).ToList().ForEach(f => f.MemberPath = f.cf_bp_dataset.member_id.ToString()); // as the designer binds them
            db.SaveChanges();
            // The transition needs the review step's id, which exists only after the save above.
            db.cf_bp_transitions.Add(new cf_bp_transitions { process_id = processId, source_step_id = stepId, target_step_id = review.step_id });
            db.SaveChanges();
            // values builds a submitted data set holding one value, the given name, for the
            // FullName field's attribute.
            Func<string, SubmissionDataSet> values = name => new SubmissionDataSet { HeaderData = new SubmissionHeaderData { Action = "Submit", SubmissionUniqueId = Guid.NewGuid().ToString(), UserId = submitter.user_id },
                AttributeDataSet = new[] { new SubmissionAttributeData { AttributeId = db.cf_fields.Find(fieldId).attribute_id.Value, Value = name } } };
            // Routing runs on a task with the routing engine's app context, and Wait blocks until
            // it is done, so the task row exists before the page is requested.
            FormsTaskFactory.StartNew<RoutingEngineAppContext>(() => new RoutingEngineService().StartRouting_Sync(new RoutingRequestParameters
            {
                ProcessId = processId, CurrentLogonUser = submitter.user_id, FormsHost = "http://forms", ProcessDataSet = values("Ann " + tag)
            })).Wait();
            // Single requires exactly one resume row for this process's instance: the review task.
            var task = db.cf_bp_worker_instnc_to_resume.Single(r => r.cf_bp_worker_instances.cf_bp_main_instances.process_id == processId);
            // page renders the Approval view's model into the form's HTML inside the request and
            // returns it as text; it is called once before the draft is saved and once after.
            Func<string> page = () => Run(submitter, "form/approval/" + task.resume_id + "/inbox", "Approval", new Dictionary<string, object> { { "routingResumeId", task.resume_id }, { "returnView", "inbox" } },
                render: shown => Assert.IsType<Approval>(Assert.IsType<ViewResult>(shown).Model).PopulateForm()).ToString();

            Assert.Contains("value=\"Ann " + tag + "\"", page());

            // its owner saves the task's form as a draft, as Submit does: the draft's values kept with it, the task's draft set through the task
            task.task_owner_snapshot = db.cf_user_snapshot.First(s => s.sid == submitter.sid);
            // The draft keeps its values in draft_contains as a serialized SubmissionDataSet, the
            // same shape the routing received.
            task.cf_submissions = new cf_form_submissions { created_by = submitter.username, date_created = DateTime.UtcNow, action = "Save", status = 1, step_id = review.step_id, process_id = processId,
                cf_user_snapshot = task.task_owner_snapshot, draft_contains = new WebCommonCtrls.DataContractJsonSerialization().SerializeObject(typeof(SubmissionDataSet), values("Ann draft " + tag)) };
            db.SaveChanges();

            // Once the task has a draft, the page shows the draft's value in place of the
            // submitted one.
            Assert.Contains("value=\"Ann draft " + tag + "\"", page());
        }

        [Fact]
        public void MySubmissionsListsTheSubmittersSubmission()
        {
            NewProcess();
            var db = app.GetPersistenceContext();
            // The submission row is saved directly, as a Submit by the submitter for the start
            // step.
            db.cf_submissions.Add(new cf_form_submissions { created_by = submitter.username, date_created = DateTime.UtcNow, action = "Submit", status = 2, step_id = stepId, process_id = processId,
                cf_user_snapshot = db.cf_user_snapshot.First(s => s.sid == submitter.sid) });
            db.SaveChanges();

            // This request runs on a HomeController and asks for page 1, sorted by date_des, with
            // no filter.
            var listed = Run(submitter, "Home/MySubmissions", "MySubmissions", new Dictionary<string, object> { { "sortBy", "date_des" }, { "page", 1 }, { "filter", "" } }, controller: new HomeController());

            Assert.True(listed is ViewResult, listed.ToString());
            // The listing's only row names the form that NewProcess created.
            Assert.Equal("leave form " + tag, Assert.Single(Assert.IsType<MySubmissions>(((ViewResult)listed).Model).ListUS).FormName);
        }
    }
}
