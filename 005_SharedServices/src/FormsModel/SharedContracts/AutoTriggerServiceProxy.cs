using System.ServiceModel;
using FormsModel.SharedContracts.Base;

namespace FormsModel.SharedContracts.Base
{
    /// <summary>The timer service (the automatic triggers of processes: start timers and the like) as its callers see it.</summary>
    public interface IAutoTriggerServiceProxy
    {
        /// <summary>Has the timer service load every trigger that is on and schedule it (after a start of the routing engine).</summary>
        void PerformAllTriggers();
    }
}

namespace FormsModel.SharedContracts
{
    /// <summary>The WCF contract of the timer service, which fires the processes' automatic triggers.</summary>
    [ServiceContract]
    public interface IAutoTriggerService
    {
        [OperationContract]
        void PerformAllTriggers();
    }

    /// <summary>A client of the timer service's WCF endpoint (the client endpoint "AutoTriggerServiceProxy" of the configuration), one channel per call.</summary>
    public class AutoTriggerServiceProxy : IAutoTriggerServiceProxy
    {
        public void PerformAllTriggers()
        {
            var factory = new ChannelFactory<IAutoTriggerService>("AutoTriggerServiceProxy");
            IAutoTriggerService channel = factory.CreateChannel();
            try
            {
                channel.PerformAllTriggers();
                ((IClientChannel)channel).Close();
            }
            finally
            {
                ((IClientChannel)channel).Abort();
                factory.Abort();
            }
        }
    }
}
