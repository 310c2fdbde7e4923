/*
 * Seeds a process and its form through a fresh database context, points HttpContext.Current at a
 * form URL, then checks the HTML that FormGenerator and the Print view model produce. Both tests
 * first add a user row with sid NO_SID_002 when none exists. They save the process, form and
 * fields, and set the application's virtual path and a request whose user has an empty name before
 * rendering. Field builds unsaved field rows whose date range columns share one fixed early date.
 * Names carry a per-test random tag.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using E_Forms.Classes;
using FormsModel.SharedContracts;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The form generator writing a form's page from its rows in the forms database.</summary>
    public class FormGeneratorTests
    {
        /// <summary>
        /// Eight hex characters of a new Guid. xUnit makes a new class instance for each test, so
        /// each test gets its own tag.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Builds an unsaved field row, with required stored as 1 or 0.
        /// </summary>
        private static cf_fields Field(string label, string type, int position, bool required)
        {
            var none = new DateTime(1900, 1, 1);
            return new cf_fields { label = label, type = type, position = position, is_required = required ? 1 : 0, range_datetime_min = none, range_datetime_max = none };
        }

        [Fact]
        public void ANewFormShowsItsTwoFieldsAndItsSubmitButton()
        {
            int formId;
            using (var db = StandInDatabase.Context())
            {
                // The user row is added only when no row has that sid, so it is never added twice.
                if (!System.Linq.Queryable.Any(db.cf_users, u => u.sid == "NO_SID_002"))
                {
                    db.cf_users.Add(new cf_users { username = "anonymous", sid = "NO_SID_002", is_activated = 1 });
                }
                var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, tz_setting = "UTC",
                    cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow } };
                var form = new cf_forms { name = "form" + tag, title = "Leave request " + tag, label_pos = "top", date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow };
                form.cf_fields.Add(Field("Full name", "text", 1, required: true));
                form.cf_fields.Add(Field("Days", "number", 2, required: false));
                process.cf_forms.Add(form);
                db.cf_bp_processes.Add(process);
                // One save stores the business process, process, form and both fields through
                // their navigation links.
                db.SaveChanges();
                formId = form.form_id;
            }
            // as the web host runs the application: at the root of the site
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // The request is the new-form page of this form, made by a user whose name is empty.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/Forms/form/new/" + formId, ""), new HttpResponse(new StringWriter()))
            {
                User = new GenericPrincipal(new GenericIdentity(""), new string[0])
            };

            // NewForm mode renders the form with its title, field labels and a submit button.
            string html = new FormGenerator().PopulateForm(new FormSetting { FormId = formId, FormMode = FormSetting.Mode.NewForm });

            Assert.Contains("Leave request " + tag, html);
            Assert.Contains("Full name", html);
            Assert.Contains("Days", html);
            // The submit button carries checkRequired, and Full name is required.
            Assert.Contains("class='action-btn checkRequired Submit'", html);
        }

        [Fact]
        public void APrintedSubmissionShowsTheValueItsFieldWasSubmittedWith()
        {
            int formId, processId, submissionId;
            using (var db = StandInDatabase.Context())
            {
                if (!System.Linq.Queryable.Any(db.cf_users, u => u.sid == "NO_SID_002"))
                {
                    db.cf_users.Add(new cf_users { username = "anonymous", sid = "NO_SID_002", is_activated = 1 });
                }
                var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, tz_setting = "UTC",
                    cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow } };
                var form = new cf_forms { name = "form" + tag, title = "Printed " + tag, label_pos = "top", date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow };
                process.cf_forms.Add(form);
                var member = new member { name = "FullName", parent_entity = new entity { name = "Custom" + tag, @namespace = "ns" } };
                db.cf_bp_processes.Add(process);
                // Saving first gives the process its id, which the dataset row copies.
                db.SaveChanges();
                var variable = new cf_bp_dataset { attribute_name = "FullName", attribute_type = "text", process_id = process.process_id, member = member };
                var field = Field("Full name", "text", 1, required: true);
                field.cf_bp_dataset = variable;
                form.cf_fields.Add(field);
                // This save gives the member its id; MemberPath then ties the field to it, and the
                // next save stores that link.
                db.SaveChanges();
                field.MemberPath = member.id.ToString();
                var submission = new cf_form_submissions { created_by = "anonymous", date_created = DateTime.UtcNow, action = "Submit", form_id = form.form_id, process_id = process.process_id,
                    cf_user_snapshot = new cf_user_snapshot { sid = "NO_SID_002", username = "anonymous" } };
                db.cf_submissions.Add(submission);
                db.SaveChanges();
                // The stored value of the variable for this submission, at repeat 0, is what the
                // printed page must show.
                db.cf_bp_data.Add(new cf_bp_data { attribute_id = variable.attribute_id, submission_id = submission.submission_id, value = "Ann Smith " + tag, repeat_id = 0 });
                db.SaveChanges();
                formId = form.form_id;
                processId = process.process_id;
                submissionId = submission.submission_id;
            }
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/Forms/form/printform", ""), new HttpResponse(new StringWriter()))
            {
                User = new GenericPrincipal(new GenericIdentity(""), new string[0])
            };

            // Print gets the form, process and submission ids, a key, and the sid NO_SID_002; the
            // other arguments are zero or null.
            string html = new E_Forms.Models.ViewModels.Form.Print(0, formId, processId, submissionId, "key" + tag, 0, null, null, "NO_SID_002").PopulateForm().ToString();

            Assert.Contains("Full name", html);
            Assert.Contains("Ann Smith " + tag, html);
        }
    }
}
