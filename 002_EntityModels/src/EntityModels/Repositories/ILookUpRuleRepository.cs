/*
 * Fetches lookup rules by data source, by form, or by form and token type. includeDisabled
 * defaults to false in every one of these calls.
 */
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ILookUpRuleRepository : IEntityRepository<cf_lookup_rules>
    {
        IEnumerable<cf_lookup_rules> GetLookUpRulesByDataSourceId(int sourceId, bool includeDisabled = false);
        IEnumerable<cf_lookup_rules> GetLookUpRulesByFormId(int formId, bool includeDisabled = false);
        IEnumerable<cf_lookup_rules> GetLookUpRulesByFormIdAndTokenType(int formId, string tokenType, bool includeDisabled = false);
    }
}
