/*
 * Reads lookup rules by their data source or by the form they serve. Each query starts from Rules,
 * which drops disabled rules unless includeDisabled is set. Each query then runs at once through
 * ToList.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class LookUpRuleRepository : BaseRepository<cf_lookup_rules>, ILookUpRuleRepository
    {
        public LookUpRuleRepository(IEntityContext appContext) : base(appContext)
        {
        }

        private IQueryable<cf_lookup_rules> Rules(bool includeDisabled)
        {
            // With includeDisabled false, which is every public method's default, rules with
            // IsDisabled set are left out.
            return includeDisabled ? All : All.Where(r => !r.IsDisabled);
        }

        public IEnumerable<cf_lookup_rules> GetLookUpRulesByDataSourceId(int sourceId, bool includeDisabled = false)
        {
            return Rules(includeDisabled).Where(r => r.cf_external_datasources.datasource_id == sourceId).ToList();
        }

        public IEnumerable<cf_lookup_rules> GetLookUpRulesByFormId(int formId, bool includeDisabled = false)
        {
            // A rule belongs to a form through either a field column mapping or a token on that
            // form. A rule linked both ways still comes back once, since the filter is applied to
            // rules.
            return Rules(includeDisabled)
                .Where(r => r.cf_field_column_mapping.Any(m => m.form_id == formId) || r.cf_lookup_tokens.Any(t => t.form_id == formId))
                .ToList();
        }

        /// <summary>The rules of the form that read a token of the given type (e.g. "U", the user tokens).</summary>
        public IEnumerable<cf_lookup_rules> GetLookUpRulesByFormIdAndTokenType(int formId, string tokenType, bool includeDisabled = false)
        {
            // The form and the token type must hold for the same token; a rule with a token of
            // that type only on another form is not returned.
            return Rules(includeDisabled)
                .Where(r => r.cf_lookup_tokens.Any(t => t.form_id == formId && t.token_type == tokenType))
                .ToList();
        }
    }
}
