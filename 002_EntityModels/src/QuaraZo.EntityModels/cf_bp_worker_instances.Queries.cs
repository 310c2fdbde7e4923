using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instances
    {
        /// <summary>Adds this worker instance to the context (saved with the context's next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_bp_worker_instances.Add(this);
        }

        /// <summary>
        /// Sets the new worker instance at the start of the process version <paramref name="processId"/>: its first step
        /// (the one marked first and not deleted). Throws when the process has none.
        /// </summary>
        public void Create(IEntityContext appContext, int processId)
        {
            cf_bp_steps firstStep = appContext.GetPersistenceContext().cf_bp_steps.FirstOrDefault(s => s.process_id == processId && s.is_firststep == 1 && s.is_deleted == 0);
            if (firstStep == null)
            {
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewExceptionToLog(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.STEPNOTEXIST_MSGID);
            }
            current_process_id = processId;
            cf_bp_steps = firstStep;
            current_step_id = firstStep.step_id;
            update_date = System.DateTime.UtcNow;
        }

        /// <summary>The step the worker instance is at (read by its id), or null.</summary>
        public cf_bp_steps GetSteps(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_bp_steps.FirstOrDefault(s => s.step_id == current_step_id);
        }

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
