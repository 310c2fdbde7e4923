using System.Collections.Generic;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;

namespace QuaraZo.EntityModels
{
    public partial class cf_lookup_rules
    {
        /// <summary>The lookup rules of the form (disabled ones too: the designer shows and saves them all), in their order.</summary>
        public static List<cf_lookup_rules> GetLookUpRulesByFormId(IEntityContext appContext, int formId)
        {
            return new LookUpRuleRepository(appContext).GetLookUpRulesByFormId(formId, true).OrderBy(r => r.position).ToList();
        }
    }
}
