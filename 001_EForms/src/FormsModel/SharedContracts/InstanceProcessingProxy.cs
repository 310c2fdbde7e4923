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

        public void CheckRouting()
        {
            if (!routingEngine.IsRoutingEngineRunning())
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormRoutingServiceInactive);
            }
        }
    }
}
