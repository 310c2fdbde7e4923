/*
 * Gives each incoming WCF request its own RoutingEngineAppContext: the context is added as an
 * operation extension when the request arrives and removed before the reply is sent.
 */
using QuaraZo.DataObjects;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;

namespace QuaraZo.Routing
{
    public class RoutingEngineAppContextMessageInspector : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            OperationContext.Current.Extensions.Add(new RoutingEngineAppContext());
            return request.Headers.MessageId;
        }

        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            // Current is null when no extension is found, so the check avoids removing nothing.
            if (RoutingEngineAppContext.Current != null)
            {
                OperationContext.Current.Extensions.Remove(RoutingEngineAppContext.Current);
            }
        }
    }
}
