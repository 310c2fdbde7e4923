/*
 * Checks that FieldModel.GetRuleList serializes a form's fields and its rules into one JSON
 * object. A select field's choice string becomes a list of Key/Value pairs. A "table-end" field is
 * not listed among the fields. The show rule appears with its target, its criteria logic and one
 * criterion.
 */
using System;
using E_Forms.Models.ViewModels.Design;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The designer's list of a form's fields (as a rule can test them) and of its rules.</summary>
    public class FieldModelTests
    {
        [Fact]
        public void TheFieldsWithTheirChoicesAndTheRulesAreListed()
        {
            var app = new TestAppContext();
            var db = app.GetPersistenceContext();
            var form = new cf_forms { name = "designed " + Guid.NewGuid().ToString("N"), date_created = DateTime.UtcNow };
            form.cf_bp_processes.Add(new cf_bp_processes { process_name = "designed", is_global = 1, cf_business_processes = new cf_business_processes { name = "designed", pm_date_updated = DateTime.UtcNow } });
            // The choices string holds single-entry objects; below they come back as Key/Value
            // pairs in the same order, Red then Blue.
            var colour = new cf_fields { cf_forms = form, label = "Colour", type = "select", choices = "{\"Red\":\"r\"},{\"Blue\":\"b\"}", position = 1, range_datetime_min = DateTime.UtcNow, range_datetime_max = DateTime.UtcNow };
            db.cf_fields.Add(colour);
            db.cf_fields.Add(new cf_fields { cf_forms = form, type = "table-end", position = 2, range_datetime_min = DateTime.UtcNow, range_datetime_max = DateTime.UtcNow });
            // The form and its fields must be saved first, because the rule refers to them by
            // form_id and field_id.
            db.SaveChanges();
            // The rule shows Colour when Colour "is" "r", so the same field id is both the target
            // and the reference.
            form.cf_rules.Add(new cf_rules { form_id = form.form_id, category = 1, num = 0, action = "show", target = colour.field_id, bool1 = "all", field_id = colour.field_id, op = "is", answer = "r" });
            db.SaveChanges();

            string list = new FieldModel(app, form.form_id).GetRuleList();

            // The exact text is compared, so property order and the null format are part of what
            // is checked.
            Assert.Equal("{\"fields\":[{\"fieldId\":" + colour.field_id + ",\"format\":null,\"label\":\"Colour\",\"optionLabel\":[{\"Key\":\"Red\",\"Value\":\"r\"},"
                + "{\"Key\":\"Blue\",\"Value\":\"b\"}],\"type\":\"select\"}],\"rules\":[{\"ruleId\":0,\"targetFieldId\":" + colour.field_id + ",\"action\":\"show\","
                + "\"criteriaLogic\":\"all\",\"criteria\":[{\"referenceFieldId\":" + colour.field_id + ",\"operator\":\"is\",\"value\":\"r\"}]}]}", list);
        }
    }
}
