using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// A notice to the routing engine that an outside workflow a step waited on has finished: which instance
    /// and step go on, with which data, and how the workflow ended.
    /// </summary>
    [DataContract]
    public class RoutingCallbackNotification
    {
        /// <summary>The waiting worker instance.</summary>
        [DataMember]
        public int ProcessWorkerInstanceId { get; set; }

        /// <summary>The main process instance.</summary>
        [DataMember]
        public int MainProcessInstanceId { get; set; }

        /// <summary>The step that waited.</summary>
        [DataMember]
        public int StepId { get; set; }

        /// <summary>The last submission of the instance.</summary>
        [DataMember]
        public int LastSubmissionId { get; set; }

        /// <summary>The user the routing goes on for.</summary>
        [DataMember]
        public int CurrentLogonUser { get; set; }

        /// <summary>The data the workflow returned.</summary>
        [DataMember]
        public SubmissionDataSet ProcessDataSet { get; set; }

        /// <summary>How the workflow ended.</summary>
        [DataMember]
        public RoutingContinuationEvent Event { get; set; }

        /// <summary>The person outside the forms users who submitted, if any.</summary>
        [DataMember]
        public ExternalSubmitter ExternalSubmitter { get; set; }
    }
}
