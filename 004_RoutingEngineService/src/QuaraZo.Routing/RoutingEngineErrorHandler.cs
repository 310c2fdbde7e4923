using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The error handler of the routing engine's WCF services (added by <see cref="RoutingEngineAppContextBehaviorAttribute"/>):
    /// an exception that leaves a service operation goes back to the caller as a fault that carries its message, so that
    /// the web application sees the error (and the error code that an LFFormsException's message ends with).
    /// </summary>
    public class RoutingEngineErrorHandler : IErrorHandler
    {
        /// <summary>
        /// The operations log their errors with their own application context before they rethrow them, so the error
        /// is handled here: the channel stays open for the caller's next call.
        /// </summary>
        public bool HandleError(Exception error)
        {
            return true;
        }

        /// <summary>
        /// Turns an exception that is not already a fault into a fault with the exception's message.
        /// </summary>
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (error is FaultException)
            {
                return;
            }
            FaultException faultException = new FaultException(new FaultReason(error.Message), new FaultCode(error.GetType().Name));
            fault = Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
        }
    }
}
