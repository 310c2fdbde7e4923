/*
 * Builds a modern form linked to a process start step, with two fields, and checks the FormInfo
 * and FormJson that ModernFormRendererModel produces. It covers a new submission, a reopened
 * draft, a printout and a thumbnail. Each test first sets HttpContext.Current to an anonymous
 * request for the matching path. Only the name field is bound to a process dataset attribute, so
 * saved values are stored in cf_bp_data against that attribute and read back under FieldData by
 * field id.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using E_Forms.Classes;
using E_Forms.Models.ViewModels.ModernForm;
using Newtonsoft.Json.Linq;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The modern form renderer's model: what the browser's renderer loads for a form, from its rows in the forms database.</summary>
    public class ModernFormTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own tag and its own
        /// process, form and step names.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        private static cf_fields Field(string label, string type, int position, string defaultValue = null)
        {
            var none = new DateTime(1900, 1, 1);
            return new cf_fields { label = label, type = type, position = position, default_value = defaultValue, range_datetime_min = none, range_datetime_max = none };
        }

        private int AddModernForm(out cf_fields name, out cf_fields days)
        {
            // Used by tests that need only the two fields; the process and start step are
            // discarded.
            return AddModernForm(out name, out days, out _, out _);
        }

        private int AddModernForm(out cf_fields name, out cf_fields days, out cf_bp_processes process, out cf_bp_steps start)
        {
            using (var db = StandInDatabase.Context())
            {
                // The anonymous user with sid NO_SID_002 is added only if absent, because every
                // test calls this helper and a second insert would duplicate the sid.
                if (!System.Linq.Queryable.Any(db.cf_users, u => u.sid == "NO_SID_002"))
                {
                    db.cf_users.Add(new cf_users { username = "anonymous", sid = "NO_SID_002", is_activated = 1 });
                }
                process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, tz_setting = "UTC",
                    cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow, is_activated = 1 } };
                var form = new cf_forms { name = "form" + tag, title = "Leave request " + tag, label_pos = "top", form_type = FormType.Modern,
                    component = "{\"type\":\"form\",\"children\":[]}", date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow };
                name = Field("Full name {/_step_name}", "text", 1, "Ann " + tag);
                days = Field("Days", "number", 2);
                process.cf_forms.Add(form);
                db.cf_bp_processes.Add(process);
                // The start step has step_type startEvent and a milestone, and the draft test
                // reads their names back as StepName and StageName.
                start = new cf_bp_steps { name = "Request " + tag, cf_bp_processes = process, step_type = "startEvent",
                    cf_bp_milestones = new cf_bp_milestones { name = "Asking " + tag } };
                db.cf_bp_step_form_mapping.Add(new cf_bp_step_form_mapping { cf_bp_steps = start, cf_forms = form });
                // This first save gives the process its process_id, which the dataset attribute
                // below needs.
                db.SaveChanges();
                // The name field's dataset attribute is named FullName, and the new-submission
                // test expects a token {/dataset/FullName} for it.
                var member = new member { name = "FullName", parent_entity = new entity { name = "Custom" + tag, @namespace = "ns" } };
                name.cf_bp_dataset = new cf_bp_dataset { attribute_name = "FullName", attribute_type = "text", process_id = process.process_id, member = member };
                form.cf_fields.Add(name);
                form.cf_fields.Add(days);
                db.SaveChanges();
                // MemberPath is set only after a save, because member.id is assigned when the
                // member row is saved.
                name.MemberPath = member.id.ToString();
                db.SaveChanges();
                return form.form_id;
            }
        }

        /// <summary>
        /// Sets the application virtual path to / and makes HttpContext.Current a request for the
        /// given path, with a principal whose empty name and empty role list leave it
        /// unauthenticated.
        /// </summary>
        private static void AsAnonymousRequest(string path)
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost" + path, ""), new HttpResponse(new StringWriter()))
            {
                User = new GenericPrincipal(new GenericIdentity(""), new string[0])
            };
        }

        [Fact]
        public void ANewSubmissionLoadsEachFieldEmptyAndTheSubmitButton()
        {
            int formId = AddModernForm(out cf_fields name, out cf_fields days);
            AsAnonymousRequest("/form/new/" + formId);

            var model = new ModernFormRendererModel(formId);
            model.RetrieveFormInfoForNewSubmission();

            JObject info = JObject.Parse(model.FormInfo);
            Assert.Equal("NewForm", model.Mode);
            Assert.Equal("", (string)info["FieldData"]["Field" + name.field_id]["Data"]);
            Assert.Equal("", (string)info["FieldData"]["Field" + days.field_id]["Data"]);
            // The first action button has class Submit, and the token named after the dataset
            // attribute is present but blank.
            Assert.Equal("Submit", (string)info["ActionButtons"][0]["class"]);
            Assert.Equal("", (string)info["TokenData"]["{/dataset/FullName}"]);
            Assert.True((bool)info["IsProcessEnabled"]);
            Assert.False((bool)info["IsReadOnly"]);
        }

        [Fact]
        public void AReopenedDraftLoadsTheValuesItWasSavedWith()
        {
            int formId = AddModernForm(out cf_fields name, out cf_fields days, out cf_bp_processes process, out cf_bp_steps start);
            int draftId;
            using (var db = StandInDatabase.Context())
            {
                // The draft belongs to the anonymous user, is flagged IsDraft and sits at the
                // start step. Its name value is stored in cf_bp_data against the field's
                // attribute_id with repeat_id 0.
                var draft = new cf_form_submissions { created_by = "anonymous", date_created = DateTime.UtcNow, action = "Draft", IsDraft = true, form_id = formId,
                    process_id = process.process_id, step_id = start.step_id, cf_user_snapshot = new cf_user_snapshot { sid = "NO_SID_002", username = "anonymous" } };
                db.cf_submissions.Add(draft);
                db.SaveChanges();
                db.cf_bp_data.Add(new cf_bp_data { attribute_id = name.attribute_id.Value, submission_id = draft.submission_id, value = "Ann draft " + tag, repeat_id = 0 });
                db.SaveChanges();
                draftId = draft.submission_id;
            }
            AsAnonymousRequest("/form/draft/" + draftId);

            var model = new ModernFormRendererModel(formId);
            // Besides the draft id, a return path is passed; the checks cover the mode, submission
            // id, the field value and the step and stage names.
            model.RetrieveFormInfoFromDraft(draftId, "/return");

            JObject info = JObject.Parse(model.FormInfo);
            Assert.Equal("EditDraft", model.Mode);
            Assert.Equal(draftId, (int)info["SubmissionId"]);
            Assert.Equal("Ann draft " + tag, (string)info["FieldData"]["Field" + name.field_id]["Data"]);
            Assert.Equal("Request " + tag, (string)info["StepInfo"]["StepName"]);
            Assert.Equal("Asking " + tag, (string)info["StepInfo"]["StageName"]);
        }

        [Fact]
        public void APrintedSubmissionShowsItsSubmittedValuesAndTheLayout()
        {
            int formId = AddModernForm(out cf_fields name, out cf_fields days, out cf_bp_processes process, out cf_bp_steps start);
            int submissionId;
            using (var db = StandInDatabase.Context())
            {
                var submission = new cf_form_submissions { created_by = "anonymous", date_created = DateTime.UtcNow, action = "Submit", form_id = formId,
                    process_id = process.process_id, step_id = start.step_id, cf_user_snapshot = new cf_user_snapshot { sid = "NO_SID_002", username = "anonymous" } };
                db.cf_submissions.Add(submission);
                db.SaveChanges();
                db.cf_bp_data.Add(new cf_bp_data { attribute_id = name.attribute_id.Value, submission_id = submission.submission_id, value = "Ann printed " + tag, repeat_id = 0 });
                db.SaveChanges();
                submissionId = submission.submission_id;
            }
            AsAnonymousRequest("/form/printform");

            var model = new ModernFormRendererModel(formId);
            // The print call gets the submission and process ids, a tag-based key and the
            // anonymous sid. The printed value comes from cf_bp_data, and FormJson carries the
            // field labels.
            model.RetrieveFormInfoForPrint(null, 0, submissionId, process.process_id, 0, "key" + tag, "NO_SID_002");

            Assert.Equal("Print", model.Mode);
            Assert.Equal("Ann printed " + tag, (string)JObject.Parse(model.FormInfo)["FieldData"]["Field" + name.field_id]["Data"]);
            Assert.Contains("Full name", model.FormJson);
        }

        [Fact]
        public void AThumbnailCarriesTheFormsLayoutAndBlankTokens()
        {
            int formId = AddModernForm(out cf_fields name, out cf_fields days);
            AsAnonymousRequest("/form/thumbnail/" + formId);

            var model = new ModernFormRendererModel(formId);
            model.RetrieveFormInfoForThumbnail();

            JObject layout = JObject.Parse(model.FormJson);
            Assert.Equal("thumbnail", model.Mode);
            // The form's component string appears unchanged as the layout's component property,
            // and the layout also holds the label text. The step-name token used in the name
            // field's label is present but blank.
            Assert.Equal("{\"type\":\"form\",\"children\":[]}", (string)layout["component"]);
            Assert.Contains("Full name", layout.ToString());
            Assert.Equal("", (string)JObject.Parse(model.FormInfo)["TokenData"]["{/_step_name}"]);
        }
    }
}
