using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instances
    {
        /// <summary>The worker instance with the given id, or null.</summary>
        public static cf_bp_worker_instances GetProcessWorkerInstanceById(IEntityContext appContext, int instanceId)
        {
            return appContext.GetPersistenceContext().cf_bp_worker_instances.FirstOrDefault(w => w.instance_id == instanceId);
        }
    }
}
