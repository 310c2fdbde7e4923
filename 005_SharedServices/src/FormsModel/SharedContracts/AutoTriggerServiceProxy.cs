using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using FormsModel.SharedContracts.Base;

namespace FormsModel.SharedContracts.Base
{
    /// <summary>The timer service (the automatic triggers of processes: start timers and the like) as its callers see it.</summary>
    public interface IAutoTriggerServiceProxy
    {
        /// <summary>Has the timer service load every trigger that is on and schedule it (after a start of the routing engine).</summary>
        void PerformAllTriggers();

        /// <summary>Has the timer service schedule the trigger (a start timer of a published process, saved in cf_timers).</summary>
        void SetTrigger(AutoTriggerParameter triggerParameter);

        /// <summary>Has the timer service drop the start timers of the processes.</summary>
        void RemoveStartTriggerByProcessId(List<int> processIds);

        /// <summary>Has the timer service drop every trigger of the processes.</summary>
        void RemoveTriggerByProcessId(List<int> processIds);

        /// <summary>Has the timer service drop the triggers of the (main) instances.</summary>
        void RemoveTriggerByInstanceId(List<int> mainInstanceIds);
    }
}

namespace FormsModel.SharedContracts
{
    /// <summary>What a trigger of the timer service fires (kept as JSON in cf_timers.trigger_para_json).</summary>
    [DataContract]
    public class AutoTriggerParameter
    {
        [DataMember] public string TriggerType { get; set; }
        [DataMember] public int CurrentStepId { get; set; }
        [DataMember] public int CurrentUser { get; set; }
        [DataMember] public string HostName { get; set; }
        [DataMember] public int MainInstanceId { get; set; }
        [DataMember] public int WorkerInstanceId { get; set; }
        [DataMember] public int ProcessId { get; set; }
    }

    /// <summary>The WCF contract of the timer service, which fires the processes' automatic triggers.</summary>
    [ServiceContract]
    public interface IAutoTriggerService
    {
        [OperationContract]
        void PerformAllTriggers();

        [OperationContract]
        void SetTrigger(AutoTriggerParameter triggerParameter);

        [OperationContract]
        void RemoveStartTriggerByProcessId(List<int> processIds);

        [OperationContract]
        void RemoveTriggerByProcessId(List<int> processIds);

        [OperationContract]
        void RemoveTriggerByInstanceId(List<int> mainInstanceIds);
    }

    /// <summary>A client of the timer service's WCF endpoint (the client endpoint "AutoTriggerServiceProxy" of the configuration), one channel per call.</summary>
    public class AutoTriggerServiceProxy : IAutoTriggerServiceProxy
    {
        public void PerformAllTriggers()
        {
            Call(channel => channel.PerformAllTriggers());
        }

        public void SetTrigger(AutoTriggerParameter triggerParameter)
        {
            Call(channel => channel.SetTrigger(triggerParameter));
        }

        public void RemoveStartTriggerByProcessId(List<int> processIds)
        {
            Call(channel => channel.RemoveStartTriggerByProcessId(processIds));
        }

        public void RemoveTriggerByProcessId(List<int> processIds)
        {
            Call(channel => channel.RemoveTriggerByProcessId(processIds));
        }

        public void RemoveTriggerByInstanceId(List<int> mainInstanceIds)
        {
            Call(channel => channel.RemoveTriggerByInstanceId(mainInstanceIds));
        }

        private static void Call(Action<IAutoTriggerService> call)
        {
            var factory = new ChannelFactory<IAutoTriggerService>("AutoTriggerServiceProxy");
            IAutoTriggerService channel = factory.CreateChannel();
            try
            {
                call(channel);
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
