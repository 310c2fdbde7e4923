using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// How an outside workflow that a step waited on ended.
    /// </summary>
    [DataContract]
    public class RoutingContinuationEvent
    {
        /// <summary>The outside workflow's instance.</summary>
        [DataMember]
        public string OperationId { get; set; }

        /// <summary>The key the callback proved itself with.</summary>
        [DataMember]
        public string SecretKey { get; set; }

        /// <summary>Whether the workflow did not complete.</summary>
        [DataMember]
        public bool HasErrors { get; set; }

        /// <summary>Why the workflow did not complete.</summary>
        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
