/*
 * Checks LookUpRuleRepository's queries for look-up rules: by form id through the rules' tokens,
 * by form id and token type, and by data source. Disabled rules are excluded unless
 * includeDisabled, or the second argument, is true. Four rules are built: three on one form with
 * different token types and disabled flags, and one on another form and data source. This makes
 * each query's expected result distinct.
 */
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The look-up rules of a form and of a data source, the disabled ones left out unless asked for.</summary>
    public class LookUpRuleRepositoryTests
    {
        [Fact]
        public void RulesOfAFormByTokenAndOfADataSource()
        {
            var app = new TestAppContext();
            var db = app.GetPersistenceContext();
            var source = new cf_external_datasources();
            var other = new cf_external_datasources();
            var form = new cf_forms { name = "lookups", date_created = System.DateTime.UtcNow };
            var otherForm = new cf_forms { name = "other", date_created = System.DateTime.UtcNow };
            db.cf_forms.Add(form);
            db.cf_forms.Add(otherForm);
            db.SaveChanges();
            int formId = form.form_id;
            // Each rule gets one token pointing at formId with the given token type. The rule is
            // only added to the context here and saved later in one batch.
            cf_lookup_rules Rule(cf_external_datasources ds, bool disabled, string tokenType)
            {
                var rule = new cf_lookup_rules { cf_external_datasources = ds, IsDisabled = disabled };
                rule.cf_lookup_tokens.Add(new cf_lookup_tokens { form_id = formId, token_type = tokenType });
                db.cf_lookup_rules.Add(rule);
                return rule;
            }
            var user = Rule(source, false, "U");
            var disabled = Rule(source, true, "U");
            var server = Rule(source, false, "S");
            var elsewhere = Rule(other, false, "U");
            // The last rule's token is moved to the second form, so no query by formId returns it.
            elsewhere.cf_lookup_tokens.Single().form_id = otherForm.form_id;
            db.SaveChanges();

            var repo = new LookUpRuleRepository(app);
            // Ids are sorted so the comparisons ignore the order in which the repository returns
            // rules.
            int[] Ids(System.Collections.Generic.IEnumerable<cf_lookup_rules> rules) => rules.Select(r => r.lookup_rule_id).OrderBy(i => i).ToArray();

            Assert.Equal(Ids(new[] { user, server }), Ids(repo.GetLookUpRulesByFormId(formId)));
            Assert.Equal(Ids(new[] { user, disabled, server }), Ids(repo.GetLookUpRulesByFormId(formId, includeDisabled: true)));
            Assert.Equal(Ids(new[] { user }), Ids(repo.GetLookUpRulesByFormIdAndTokenType(formId, "U")));
            Assert.Equal(Ids(new[] { user, server }), Ids(repo.GetLookUpRulesByDataSourceId(source.datasource_id)));
            // The second data source has only this one rule, so the result shows the query returns
            // rules of that data source alone.
            Assert.Equal(Ids(new[] { elsewhere }), Ids(repo.GetLookUpRulesByDataSourceId(other.datasource_id, true)));
        }
    }
}
