using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_view_profile_by_bp
    {
        /// <summary>The reports (views) of the business process, deleted ones too.</summary>
        public static IQueryable<cf_view_profile_by_bp> GetAllViewProfilesByBPId(IEntityContext appContext, int bpId)
        {
            return appContext.GetPersistenceContext().cf_view_profile_by_bp.Where(v => v.cf_business_processes.Any(bp => bp.bp_id == bpId));
        }

        /// <summary>The reports (views) with the given ids.</summary>
        public static List<cf_view_profile_by_bp> GetViewProfilesByIds(IEntityContext appContext, IEnumerable<int> viewIds)
        {
            var ids = viewIds.ToList();
            return appContext.GetPersistenceContext().cf_view_profile_by_bp.Where(v => ids.Contains(v.view_id)).ToList();
        }
    }
}
