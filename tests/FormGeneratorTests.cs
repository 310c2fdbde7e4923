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
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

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
                if (!System.Linq.Queryable.Any(db.cf_users, u => u.sid == "NO_SID_002"))
                {
                    db.cf_users.Add(new cf_users { username = "anonymous", sid = "NO_SID_002", is_activated = 1 });
                }
                var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, tz_setting = "UTC",
                    cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow } };
                var form = new cf_forms { name = "form" + tag, title = "Leave request " + tag, label_pos = "top", date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow, cf_forms_updated_info = DateTime.UtcNow };
                form.cf_fields.Add(Field("Full name", "text", 1, required: true));
                form.cf_fields.Add(Field("Days", "number", 2, required: false));
                process.cf_forms.Add(form);
                db.cf_bp_processes.Add(process);
                db.SaveChanges();
                formId = form.form_id;
            }
            // as the web host runs the application: at the root of the site
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/Forms/form/new/" + formId, ""), new HttpResponse(new StringWriter()))
            {
                User = new GenericPrincipal(new GenericIdentity(""), new string[0])
            };

            string html = new FormGenerator().PopulateForm(new FormSetting { FormId = formId, FormMode = FormSetting.Mode.NewForm });

            Assert.Contains("Leave request " + tag, html);
            Assert.Contains("Full name", html);
            Assert.Contains("Days", html);
            Assert.Contains("class='action-btn checkRequired Submit'", html);
        }
    }
}
