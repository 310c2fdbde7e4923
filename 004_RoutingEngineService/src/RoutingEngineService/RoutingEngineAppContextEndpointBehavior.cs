using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Gives an endpoint of a service marked <see cref="RoutingEngineAppContextBehaviorAttribute"/> what that behaviour
    /// gives its endpoints (an application context per call, the engine's error handler) where the runtime did not:
    /// Mono's WCF applies a service's behaviours before its endpoints are dispatched, so the attribute finds none.
    /// </summary>
    public class RoutingEngineAppContextEndpointBehavior : IEndpointBehavior
    {
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            if (!endpointDispatcher.DispatchRuntime.MessageInspectors.OfType<RoutingEngineAppContextMessageInspector>().Any())
            {
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new RoutingEngineAppContextMessageInspector());
            }
            if (!endpointDispatcher.ChannelDispatcher.ErrorHandlers.OfType<RoutingEngineErrorHandler>().Any())
            {
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new RoutingEngineErrorHandler());
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
