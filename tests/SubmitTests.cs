/*
 * Creates a trigger form with a required text field and a number field limited to 1 through 30,
 * each bound to a process variable. It posts field values through a request wrapper into the
 * Submit view model's Initialize and RetrieveDataFromForm. An empty required field and a value of
 * 31 raise ValidatorErrorException with their codes, while a valid post yields data that
 * CreateRoutingRequest turns into the process's routing request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using E_Forms.Models.ViewModels.Form;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.FormsValidation.FieldValidators;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>A form posted to the Submit view model as FormController's POST Submit hands it on.</summary>
    public class SubmitTests
    {
        /// <summary>
        /// Eight hex characters of a new GUID make this instance's process, form and entity names
        /// unique.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>The posted form (System.Web fills a request's form from its body only; the controller reads it through HttpRequestBase).</summary>
        private class PostedRequest : HttpRequestWrapper
        {
            private readonly NameValueCollection form;

            public PostedRequest(HttpRequest request, NameValueCollection form) : base(request)
            {
                this.form = form;
            }

            public override NameValueCollection Form { get { return form; } }

            /// <summary>
            /// The indexer looks in the posted form first and falls back to the wrapped request's
            /// own lookup when the key is absent there.
            /// </summary>
            public override string this[string key] { get { return form[key] ?? base[key]; } }
        }

        private (int processId, int formId, int nameId, int daysId) NewTriggerForm()
        {
            using (var db = StandInDatabase.Context())
            {
                // The anonymous user with sid NO_SID_002 is added only when missing, so repeated
                // runs do not insert it twice.
                if (!System.Linq.Queryable.Any(db.cf_users, u => u.sid == "NO_SID_002"))
                {
                    db.cf_users.Add(new cf_users { username = "anonymous", sid = "NO_SID_002", is_activated = 1 });
                }
                var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, tz_setting = "UTC",
                    cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow, date_updated = DateTime.UtcNow } };
                var form = new cf_forms { name = "form" + tag, title = "Leave " + tag, label_pos = "top", is_triggerform = 1, validation_level = ValidationLevel.Errors,
                    date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow };
                // The same early date fills both fields' datetime range columns; only the number
                // field's range_min and range_max are exercised here.
                var none = new DateTime(1900, 1, 1);
                var name = new cf_fields { label = "Full name", type = "text", position = 1, is_required = 1, range_datetime_min = none, range_datetime_max = none };
                var days = new cf_fields { label = "Days", type = "number", position = 2, is_required = 0, range_min = 1, range_max = 30, range_datetime_min = none, range_datetime_max = none };
                process.cf_forms.Add(form);
                db.cf_bp_processes.Add(process);
                // Saving here assigns process_id, which each dataset row below needs.
                db.SaveChanges();
                var entity = new entity { name = "Custom" + tag, @namespace = "ns" };
                foreach (var field in new[] { name, days })
                {
                    // Member names are the labels without spaces, so "FullName" and "Days".
                    var member = new member { name = field.label.Replace(" ", ""), parent_entity = entity };
                    field.cf_bp_dataset = new cf_bp_dataset { attribute_name = member.name, attribute_type = field.type, process_id = process.process_id, member = member };
                    form.cf_fields.Add(field);
                    // Saving inside the loop yields member.id, which MemberPath then takes as
                    // text; the next save stores it, and the final SaveChanges stores the last
                    // field's.
                    db.SaveChanges();
                    field.MemberPath = member.id.ToString();
                }
                db.SaveChanges();
                return (process.process_id, form.form_id, name.field_id, days.field_id);
            }
        }

        private RetrievedFormData Post(Submit submit, int formId, NameValueCollection fields)
        {
            var http = WebRequest.Begin(null, "http://localhost/Forms/form/submit");
            // The caller's collection is changed in place: the form id, uqid, action and two empty
            // hidden-field entries are appended to its FieldN values.
            fields.Add("formid", formId.ToString());
            fields.Add("uqid", "uq" + tag);
            fields.Add("action", "Submit");
            fields.Add("HiddenFieldIgnore", "");
            fields.Add("HiddenContainerIgnore", "");
            var request = new PostedRequest(http.Request, fields);
            // A new-form submission in UTC; unchanged is the list handed by reference to
            // RetrieveDataFromForm.
            var formData = new FormDataSet { formid = formId, FormMode = (int)FormSetting.Mode.NewForm, Timezone = "UTC" };
            var unchanged = new List<SubmissionAttributeData>();
            // Initialize receives the request first, then RetrieveDataFromForm reads the same
            // request with the form data.
            submit.Initialize(request);
            return submit.RetrieveDataFromForm(request, formData, ref unchanged, false);
        }

        [Fact]
        public void ARequiredFieldLeftEmptyIsRefusedAndAValidSubmissionBecomesTheRoutingRequest()
        {
            var (processId, formId, nameId, daysId) = NewTriggerForm();

            // Each case uses a fresh Submit, and field values are keyed "Field" plus the field id.
            var empty = new Submit(processId, formId, 0, 0, "Submit", false, false, 0, null, 0, null, false);
            var refused = Assert.Throws<ValidatorErrorException>(() => Post(empty, formId,
                new NameValueCollection { { "Field" + nameId, "" }, { "Field" + daysId, "3" } }));
            Assert.Equal(ValidatorErrorCodes.Required, refused.GetValidatorCode());
            // The error names the failing field by its label.
            Assert.Equal("Full name", refused.GetErrorFieldProp());

            var tooMany = new Submit(processId, formId, 0, 0, "Submit", false, false, 0, null, 0, null, false);
            // 31 is one above the Days field's range_max of 30, so it gives AboveMaximum.
            var aboveRange = Assert.Throws<ValidatorErrorException>(() => Post(tooMany, formId,
                new NameValueCollection { { "Field" + nameId, "Ann" }, { "Field" + daysId, "31" } }));
            Assert.Equal(ValidatorErrorCodes.AboveMaximum, aboveRange.GetValidatorCode());

            var valid = new Submit(processId, formId, 0, 0, "Submit", false, false, 0, null, 0, null, false);
            RetrievedFormData accepted = Post(valid, formId, new NameValueCollection { { "Field" + nameId, "Ann Smith" }, { "Field" + daysId, "3" } });
            // The routing request carries the process id, and the posted values become its
            // attribute data, the name among them.
            RoutingRequestParameters routing = valid.CreateRoutingRequest(accepted.RetrievedData);
            Assert.Equal(processId, routing.ProcessId);
            Assert.Contains(routing.ProcessDataSet.AttributeDataSet, d => d.Value == "Ann Smith");
        }
    }
}
