using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>What the form generator reads of a form beside its fields: its formulas and custom error messages, and how it is shown.</summary>
    public partial class Form
    {
        /// <summary>The form is shown as a draft (a saved draft reopened, or a submission retained after a refused post).</summary>
        public bool IsDraft { get; set; }

        /// <summary>Whether the browser calculates the form's formulas (not on a submitted or locked form, whose values stay as saved).</summary>
        [DataMember(Order = 39, Name = "calculateFormulas", EmitDefaultValue = false)]
        public bool CalculateFormulas { get; set; }

        /// <summary>The form's custom error messages (JSON); the generator joins the process's to them.</summary>
        [DataMember(Order = 40, Name = "customErrorMsg", EmitDefaultValue = false)]
        public string CustomErrorMsg { get; set; }

        /// <summary>The formulas that fill the form's fields.</summary>
        [DataMember(Order = 41, Name = "formulas", EmitDefaultValue = false)]
        public FormulaList Formulas { get; set; }

        /// <summary>A form as the designer sends it to be previewed (the JSON this contract writes).</summary>
        public static Form CreateFromJsonString(string json)
        {
            Form form = JsonConvert.DeserializeObject<Form>(json);
            form.Formulas = form.Formulas ?? new FormulaList();
            return form;
        }

        /// <summary>
        /// Reads the form with all it shows: its fields, rules and theme, its custom error messages and its formulas. The
        /// form generator asks for every part (the attachment counts of its file fields, all its sections and the navigation
        /// buttons are written from the fields). A form that does not exist is the forms' own error (not a WCF fault).
        /// </summary>
        public void GetDataFromDb(bool isRequiredInitAttachmentCount, bool isRequiredInitAllSections, bool isRequiredInitCommonNavigations)
        {
            using (var db = _DB = new FormsEntities())
            {
                cf_forms cf_form = db.cf_forms.Where(f => f.form_id == FormId).SingleOrDefault();
                if (cf_form == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ERROR_FORM_NOT_EXIST);
                }
                GetDataFromDb(cf_form, GetFieldList: true);
                CustomErrorMsg = cf_form.custom_error_msg;
                var fieldsByMember = cf_form.cf_fields.Where(f => f.cf_bp_dataset != null).ToList();
                Formulas = new FormulaList(cf_form.cf_fields.Where(f => f.field_typed_formula != null).Select(f => new Formula
                {
                    Expression = f.field_typed_formula.expression,
                    ParsedExpression = f.field_typed_formula.parsed_expression ?? "",
                    Order = f.field_typed_formula.order,
                    PopulatedField = f.field_id,
                    TriggerFields = f.field_typed_formula.operands
                        .SelectMany(m => fieldsByMember.Where(t => t.cf_bp_dataset.member_id == m.id).Select(t => t.field_id)).Distinct().ToList()
                }));
            }
        }
    }

    /// <summary>A formula of a form: the field it fills, its expression (as written, and parsed for the browser) and the fields that trigger it.</summary>
    [DataContract(Name = "formula", Namespace = "")]
    public class Formula
    {
        [DataMember(Name = "expression", EmitDefaultValue = false)]
        public string Expression { get; set; }

        [DataMember(Name = "parsedExpression", EmitDefaultValue = false)]
        public string ParsedExpression { get; set; }

        [DataMember(Name = "order", EmitDefaultValue = false)]
        public string Order { get; set; }

        [DataMember(Name = "populatedField")]
        public int PopulatedField { get; set; }

        [DataMember(Name = "triggerFields", EmitDefaultValue = false)]
        public List<int> TriggerFields { get; set; }
    }
}
