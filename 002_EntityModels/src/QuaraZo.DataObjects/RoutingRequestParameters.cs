using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// A request to the routing engine to move a process instance on: which process, instance and step,
    /// the data submitted with it, who asks and what action they take.
    /// </summary>
    [DataContract]
    public class RoutingRequestParameters
    {
        /// <summary>The process to route (of a trigger form's submission: the root process to start).</summary>
        [DataMember]
        public int ProcessId { get; set; }

        /// <summary>The worker instance to resume (0: a new instance is started).</summary>
        [DataMember]
        public int ProcessWorkerInstanceId { get; set; }

        /// <summary>The main process instance.</summary>
        [DataMember]
        public int MainProcessInstanceId { get; set; }

        /// <summary>The step that is acted on.</summary>
        [DataMember]
        public int CurrentStepId { get; set; }

        /// <summary>The submission before this one.</summary>
        [DataMember]
        public int LastSubmissionId { get; set; }

        /// <summary>The user who asks for the routing.</summary>
        [DataMember]
        public int CurrentLogonUser { get; set; }

        /// <summary>The host name of the forms server, for the links the routing writes.</summary>
        [DataMember]
        public string FormsHost { get; set; }

        /// <summary>The data submitted.</summary>
        [DataMember]
        public SubmissionDataSet ProcessDataSet { get; set; }

        /// <summary>What the user does to the instance.</summary>
        [DataMember]
        public ActionType ActionType { get; set; }

        /// <summary>The user's comment on the action.</summary>
        [DataMember]
        public string ActionComment { get; set; }

        /// <summary>What the audit trail records about the request.</summary>
        [DataMember]
        public AuditEventInfo AuditEventInfo { get; set; }

        /// <summary>The person outside the forms users who submitted (e.g. through the API), if any.</summary>
        [DataMember]
        public ExternalSubmitter ExternalSubmitter { get; set; }

        /// <summary>The payment made with the submission, if its step collects one.</summary>
        [DataMember]
        public PaymentParams paymentParams { get; set; }

        /// <summary>A copy of the request that shares nothing with it (its data contract written and read back).</summary>
        public RoutingRequestParameters DeepClone()
        {
            var serializer = new DataContractSerializer(typeof(RoutingRequestParameters));
            using (var stream = new System.IO.MemoryStream())
            {
                serializer.WriteObject(stream, this);
                stream.Position = 0;
                return (RoutingRequestParameters)serializer.ReadObject(stream);
            }
        }
    }
}
