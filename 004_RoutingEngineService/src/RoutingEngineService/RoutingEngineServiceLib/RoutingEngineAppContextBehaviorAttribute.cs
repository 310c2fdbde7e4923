/*
 * Service behavior, applied as an attribute, that wires routing-engine plumbing into the host's
 * dispatchers when the service opens. Each channel dispatcher gets a RoutingEngineErrorHandler.
 * Each of its endpoints gets the inspector that creates the per-request RoutingEngineAppContext.
 * Binding parameters and validation are left unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Configuration;

namespace QuaraZo.Routing
{
    public class RoutingEngineAppContextBehaviorAttribute : Attribute, IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                // One handler is added per channel dispatcher, so a host with several listeners
                // gets one handler on each.
                channelDispatcher.ErrorHandlers.Add(new RoutingEngineErrorHandler());
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new RoutingEngineAppContextMessageInspector());
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
