using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.Routing;

namespace FormsModel.SharedContracts
{
    /// <summary>The web application's way of handing routing requests on process instances to the routing engine service.</summary>
    public interface IInstanceProcessingProxy
    {
        /// <summary>
        /// Hands the request to the routing engine: with <paramref name="isSync"/> waits for the engine's answer, else returns
        /// once the engine has taken it (an answer that neither failed nor was put off). <paramref name="timeoutMinutes"/>
        /// bounds the call (0: the default).
        /// </summary>
        RoutingResponseParameters TriggerRouting(RoutingRequestParameters requestParameters, bool isSync = true, RoutingMode routingMode = RoutingMode.Standard, long timeoutMinutes = 0);

        /// <summary>Hands the routing engine the notice that an outside workflow a step waited on has finished.</summary>
        RoutingResponseParameters ProcessNotification(RoutingCallbackNotification notification);

        /// <summary>Throws FormRoutingServiceInactive when the routing engine service cannot take routing requests.</summary>
        void CheckRouting();

        /// <summary>
        /// Has the routing engine cancel the process instances on behalf of <paramref name="identity"/>, and records the
        /// instances' stop in the audit trail with the user's comment.
        /// </summary>
        void CancelProcessInstance(QuaraZo.CommonUtils.ObnevioIdentity identity, int[] bpInstanceIds, string comment, string userAgent);
    }

    /// <summary>
    /// The routing engine service's client for process instances, over <see cref="RoutingEngineServiceProxy"/> (the WCF
    /// client endpoint "RoutingEngineServiceProxy"). The service's contract carries no routing mode: the engine routes a
    /// handed-over request as a standard one.
    /// </summary>
    public class InstanceProcessingProxy : IInstanceProcessingProxy
    {
        private readonly IRoutingEngineServiceProxy routingEngine;

        public InstanceProcessingProxy()
            : this(new RoutingEngineServiceProxy())
        {
        }

        public InstanceProcessingProxy(IRoutingEngineServiceProxy routingEngine)
        {
            this.routingEngine = routingEngine;
        }

        public RoutingResponseParameters TriggerRouting(RoutingRequestParameters requestParameters, bool isSync = true, RoutingMode routingMode = RoutingMode.Standard, long timeoutMinutes = 0)
        {
            RoutingResponseParameters response = routingEngine.TriggerRouting(requestParameters, isSync, (int)timeoutMinutes);
            return response ?? new RoutingResponseParameters { ActionSuccess = true };
        }

        public RoutingResponseParameters ProcessNotification(RoutingCallbackNotification notification)
        {
            return routingEngine.ProcessNotification(notification);
        }

        public void CancelProcessInstance(QuaraZo.CommonUtils.ObnevioIdentity identity, int[] bpInstanceIds, string comment, string userAgent)
        {
            routingEngine.CancelProcessInstance(bpInstanceIds);
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var instances = new System.Collections.Generic.List<Forms.Auditing.Model.AuditInstanceModel>();
            foreach (int instanceId in System.Linq.Enumerable.Distinct(bpInstanceIds))
            {
                var mainInstance = QuaraZo.EntityModels.cf_bp_main_instances.GetMainProcessInstanceByProcessMainInstanceId(E_Forms.Infrastructure.FormsAppContext.Current, instanceId, QuaraZo.EntityModels.MainInstancePreLoading.cf_bp_processes);
                if (mainInstance != null)
                {
                    instances.Add(new Forms.Auditing.Model.AuditInstanceModel(instanceId, mainInstance.title, mainInstance.cf_bp_processes?.bp_id ?? 0, mainInstance.cf_bp_processes?.cf_business_processes?.name));
                }
            }
            if (instances.Count > 0)
            {
                Forms.Auditing.Event.AuditEventExtension.Record(Forms.Auditing.Event.FormsAuditEventFactory.InstanceStopBulk(userAgent, identity, instances, comment));
            }
        }

        public void CheckRouting()
        {
            if (!routingEngine.IsRoutingEngineRunning())
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormRoutingServiceInactive);
            }
        }
    }
}
