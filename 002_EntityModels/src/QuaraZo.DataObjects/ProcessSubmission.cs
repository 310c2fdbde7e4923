using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// A request from outside to start a business process: the values to start it with and who submits.
    /// </summary>
    [DataContract]
    public class ProcessSubmission
    {
        /// <summary>The values to start the process with.</summary>
        [DataMember]
        public SubmissionAttributeData[] SubmissionAttributeData { get; set; }

        /// <summary>Who submits.</summary>
        [DataMember]
        public ExternalSubmitter Submitter { get; set; }
    }
}
