using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_dataset
    {
        /// <summary>The variables of the process that are not deleted.</summary>
        public static List<cf_bp_dataset> GetDatasetByProcess(IEntityContext appContext, int processId)
        {
            return appContext.GetPersistenceContext().cf_bp_dataset.Where(d => d.process_id == processId && (d.is_deleted == null || d.is_deleted == 0)).ToList();
        }

        /// <summary>The variable (not deleted) at the member path <paramref name="memberPath"/> (a collection's path ends with "_"), or null.</summary>
        public static cf_bp_dataset GetDatasetByPath(IEntityContext appContext, string memberPath)
        {
            return appContext.GetPersistenceContext().cf_bp_dataset.FirstOrDefault(d => d.member_path == memberPath && (d.is_deleted == null || d.is_deleted == 0));
        }
    }
}
