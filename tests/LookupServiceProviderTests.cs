/*
 * Checks the script LookupServiceProvider renders for a form's lookup rules. The script assigns a
 * JavaScript array to lookupFields, with one entry per rule giving its trigger, pass and populate
 * field ids. The single rule maps two parent fields, only one of them marked as trigger, and one
 * populated field. Passing -1 lists the rule, while an id one above the rule's yields an empty
 * array.
 */
using System.Linq;
using E_Forms.Classes;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The lookup rules a form page hands its script: each rule's passed fields and those that trigger it.</summary>
    public class LookupServiceProviderTests
    {
        [Fact]
        public void AFormsRulesListTheirPassedAndTriggerFields()
        {
            using (var db = StandInDatabase.Context())
            {
                var form = new cf_forms { name = "lookup page", date_created = System.DateTime.UtcNow };
                db.cf_forms.Add(form);
                var fields = Enumerable.Range(1, 3).Select(i => new cf_fields { cf_forms = form, label = "f" + i, type = "text", position = i, range_datetime_min = System.DateTime.UtcNow, range_datetime_max = System.DateTime.UtcNow }).ToArray();
                db.cf_fields.AddRange(fields);
                var rule = new cf_lookup_rules { cf_external_datasources = new cf_external_datasources() };
                db.cf_lookup_rules.Add(rule);
                // Saving first gives the fields their field_id values, which the mappings then
                // copy into parent_field and field_populated.
                db.SaveChanges();
                rule.cf_field_column_mapping.Add(new cf_lookup_parent_fields { cf_fields = fields[0], form_id = form.form_id, parent_field = fields[0].field_id, is_trigger = 1, external_datasource_column = "code" });
                rule.cf_field_column_mapping.Add(new cf_lookup_parent_fields { cf_fields = fields[1], form_id = form.form_id, parent_field = fields[1].field_id, is_trigger = 0, external_datasource_column = "region" });
                rule.cf_field_column_mapping.Add(new cf_lookup_populated_fields { cf_fields = fields[2], form_id = form.form_id, field_populated = fields[2].field_id, external_datasource_column = "name" });
                db.SaveChanges();

                string script = new LookupServiceProvider(form.form_id, db).LoadLookupRule(-1).ToString();

                // Only the parent field with is_trigger 1 appears under trigger, while both parent
                // fields appear under pass, in field order. StartsWith leaves the rest of the
                // script unchecked.
                Assert.StartsWith("<script>var lookupFields = [{\"ruleId\":" + rule.lookup_rule_id + ",\"trigger\":[" + fields[0].field_id + "],\"pass\":["
                    + fields[0].field_id + "," + fields[1].field_id + "],\"populate\":[]", script);
                Assert.Equal("<script>var lookupFields = [];</script>", new LookupServiceProvider(form.form_id, db).LoadLookupRule(rule.lookup_rule_id + 1).ToString());
            }
        }
    }
}
