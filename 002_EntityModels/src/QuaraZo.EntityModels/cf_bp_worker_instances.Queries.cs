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

        /// <summary>The worker instances of the instance.</summary>
        public static IQueryable<cf_bp_worker_instances> GetProcessWorkerInstanceList(IEntityContext appContext, int bpInstanceId)
        {
            return appContext.GetPersistenceContext().cf_bp_worker_instances.Where(w => w.bp_instance_id == bpInstanceId);
        }

        /// <summary>The worker instances of the running instances (status 1) of the business process.</summary>
        public static IQueryable<cf_bp_worker_instances> GetRunningInstancesInBP(IEntityContext appContext, int bpId)
        {
            return appContext.GetPersistenceContext().cf_bp_worker_instances
                .Where(w => w.cf_bp_main_instances.cf_bp_processes.bp_id == bpId && w.cf_bp_main_instances.status == 1);
        }

        /// <summary>The worker instance with the given id, from those the context already holds when it is there, or null.</summary>
        public static cf_bp_worker_instances GetProcessWorkerInstanceByIdFromCache(IEntityContext appContext, int instanceId)
        {
            return appContext.GetPersistenceContext().cf_bp_worker_instances.Find(instanceId);
        }

        /// <summary>The id of the newest submission of the worker instance's instance (0 when it has none).</summary>
        public int GetLastSubmimissionId()
        {
            var last = this.cf_bp_main_instances?.GetLastSubmission();
            return last == null ? 0 : last.submission_id;
        }
    }
}
