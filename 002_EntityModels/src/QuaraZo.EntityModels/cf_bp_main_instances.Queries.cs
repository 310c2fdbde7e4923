using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_main_instances
    {
        /// <summary>Adds this new process instance to the context, started now (saved with the context's next commit).</summary>
        public void Create(IEntityContext appContext)
        {
            start_date = System.DateTime.UtcNow;
            lastacted_date = start_date;
            appContext.GetPersistenceContext().cf_bp_main_instances.Add(this);
        }

        /// <summary>The instance's newest submission, or null when it has none.</summary>
        public cf_submissions GetLastSubmission()
        {
            return this.cf_submissions.OrderByDescending(s => s.submission_id).FirstOrDefault();
        }

        /// <summary>The id of the business process the instance runs (0 when there is no such instance).</summary>
        public static int GetBPIdByMainInstanceId(IEntityContext appContext, int bpInstanceId)
        {
            return appContext.GetPersistenceContext().cf_bp_main_instances.Where(m => m.bp_instance_id == bpInstanceId)
                .Select(m => m.cf_bp_processes.bp_id).FirstOrDefault() ?? 0;
        }

        /// <summary>The instance that the worker instance belongs to, or null.</summary>
        public static cf_bp_main_instances GetMainProcessInstanceByProcessWorkerInstanceId(IEntityContext appContext, int workerInstanceId)
        {
            return appContext.GetPersistenceContext().cf_bp_worker_instances.Where(w => w.instance_id == workerInstanceId)
                .Select(w => w.cf_bp_main_instances).FirstOrDefault();
        }

        /// <summary>The instance's first worker instance (the one it started with), or null.</summary>
        public cf_bp_worker_instances GetFirstWorkerInstance()
        {
            return this.cf_bp_worker_instances.OrderBy(w => w.instance_id).FirstOrDefault();
        }
    }
}
