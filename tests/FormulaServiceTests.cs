/*
 * Builds a form with three number fields bound to variables of one process and gives Total a
 * formula that multiplies the other two. It then checks that FormulaService.CalculateFormula
 * evaluates that formula over values posted by field id. It also checks that an unknown field id
 * raises the field-not-found error.
 */
using System;
using System.Collections.Generic;
using E_Forms.Infrastructure;
using E_Forms.WebApi.Version1.QueryServices;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>A form's formula field calculated from the values posted for the form's other fields, as the form asks FormulaService.</summary>
    public class FormulaServiceTests
    {
        [Fact]
        public void TheFormulaOfTheFieldIsEvaluatedOverThePostedValuesAndAnUnknownFieldIsRefused()
        {
            var db = FormsAppContext.Current.GetPersistenceContext();
            var process = new cf_bp_processes { process_name = "formula", is_global = 1, cf_business_processes = new cf_business_processes { name = "formula", pm_date_updated = DateTime.UtcNow } };
            var variables = new entity { name = "formula variables" };
            var form = new cf_forms { name = "formula " + Guid.NewGuid().ToString("N"), date_created = DateTime.UtcNow };
            // Each field gets its own dataset entry, whose member sits under the one shared entity
            // and which is added to the one process. Every field also gets its datetime range set.
            cf_fields Field(string name, string type)
            {
                var dataset = new cf_bp_dataset { member = new member { name = name, parent_entity = variables } };
                process.cf_bp_dataset.Add(dataset);
                return new cf_fields { cf_forms = form, cf_bp_dataset = dataset, label = name, type = type, range_datetime_min = DateTime.UtcNow, range_datetime_max = DateTime.UtcNow };
            }
            cf_fields price = Field("Price", "number"), quantity = Field("Quantity", "number"), total = Field("Total", "number");
            db.cf_bp_processes.Add(process);
            db.cf_fields.Add(price);
            db.cf_fields.Add(quantity);
            db.cf_fields.Add(total);
            // This first save assigns the member and field ids that the next steps need.
            db.SaveChanges();
            foreach (cf_bp_dataset variable in new[] { price.cf_bp_dataset, quantity.cf_bp_dataset, total.cf_bp_dataset })
            {
                // Now that the ids exist, each dataset entry points at its member by id, with a
                // path made of that id alone.
                variable.member_id = variable.member.id;
                variable.member_path = variable.member.id.ToString();
            }
            // The parsed expression names the fields by their field ids, so it can only be written
            // after the save.
            total.field_typed_formula = new field_typed_formula
            {
                expression = "=Price * Quantity",
                parsed_expression = "LF.f._MUL(LF.f._FLD(" + price.field_id + "),LF.f._FLD(" + quantity.field_id + "))"
            };
            db.SaveChanges();

            // Posted values are keyed "Field" plus the field id: 2.5 times 3 gives 7.5.
            var posted = new Dictionary<string, string> { { "Field" + price.field_id, "2.5" }, { "Field" + quantity.field_id, "3" } };
            Assert.Equal("7.5", new FormulaService().CalculateFormula(form.form_id, total.field_id, null, posted));

            // An id 100 past Total's belongs to no field of this form, so the call throws.
            LFFormsException unknown = Assert.Throws<LFFormsException>(() => new FormulaService().CalculateFormula(form.form_id, total.field_id + 100, null, posted));
            Assert.Equal(FormsErrorCode.E_FORMS_FIELD_NOT_FOUND, unknown.GetErrorCode());
        }
    }
}
