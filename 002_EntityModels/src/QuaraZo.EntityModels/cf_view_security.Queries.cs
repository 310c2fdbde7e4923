/*
 * Starts from the report and follows its cf_view_security rows, so an unknown view id gives an
 * empty list, not null.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_view_security
    {
        /// <summary>Who may see the report (view): its security rows.</summary>
        public static List<cf_view_security> GetViewSecusByViewId(IEntityContext appContext, int viewId)
        {
            return appContext.GetPersistenceContext().cf_view_profile_by_bp.Where(v => v.view_id == viewId).SelectMany(v => v.cf_view_security).ToList();
        }
    }
}
