using System.Linq;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;

namespace FormsModel.DomainServices
{
    /// <summary>
    /// Recovers the service task a process instance stopped at (a retry, skip or interrupt a process administrator asked for):
    /// the task's worker instance must still be at a service task of a running instance; the routing engine then carries the
    /// action out on the step, and is waited for.
    /// </summary>
    public class TaskRecoverService
    {
        private readonly int userId;
        private readonly string formsHost;

        public IEntityContext _AppContext { get; set; }

        public TaskRecoverService(int userId, string formsHost)
        {
            this.userId = userId;
            this.formsHost = formsHost;
        }

        /// <summary>
        /// Checks the worker instance and hands the routing engine <paramref name="action"/> on step <paramref name="stepId"/>
        /// (0: the step it is at). Throws when the worker instance is gone, is not at a service task, or its instance has ended.
        /// </summary>
        public void CheckAndPerform(int workerInstanceId, int stepId, ActionType action, string actionComment, AuditEventInfo auditEventInfo)
        {
            cf_bp_worker_instances wi = _AppContext.GetPersistenceContext().cf_bp_worker_instances.FirstOrDefault(w => w.instance_id == workerInstanceId);
            if (wi == null || wi.cf_bp_main_instances == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_NO_MAIN_INSTANCE_FOUND_BY_WORKER_INSTANCE);
            }
            if (wi.cf_bp_steps == null || wi.cf_bp_steps.step_type != "serviceTask" || wi.cf_bp_main_instances.status != (int)MainInstanceStatus.Active)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.WORKER_INSTANCE_COMPLETED);
            }

            var request = new RoutingRequestParameters
            {
                ProcessId = wi.current_process_id,
                ProcessWorkerInstanceId = wi.instance_id,
                MainProcessInstanceId = wi.bp_instance_id,
                FormsHost = formsHost,
                CurrentStepId = stepId != 0 ? stepId : wi.current_step_id,
                ActionType = action,
                ActionComment = actionComment,
                CurrentLogonUser = userId,
                LastSubmissionId = wi.GetLastSubmimissionId(),
                AuditEventInfo = auditEventInfo
            };
            ((IRoutingEngineServiceProxy)new RoutingEngineServiceProxy()).TriggerRouting(request, true, 0);
        }
    }
}
