using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_milestones
    {
        /// <summary>The milestones of the process in their order; with <paramref name="activeOnly"/>, those not deleted.</summary>
        public static List<cf_bp_milestones> GetMilestonesByProcessId(IEntityContext appContext, int processId, bool activeOnly)
        {
            var milestones = appContext.GetPersistenceContext().cf_bp_milestones.Where(m => m.process_id == processId);
            if (activeOnly)
            {
                milestones = milestones.Where(m => m.is_deleted == 0);
            }
            return milestones.OrderBy(m => m.m_order).ToList();
        }
    }
}
