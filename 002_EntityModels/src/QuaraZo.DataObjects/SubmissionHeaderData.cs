using System;
using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// The header of a submission: who submitted it, when, from where, with which action and comment.
    /// </summary>
    [DataContract]
    public class SubmissionHeaderData
    {
        /// <summary>The submission.</summary>
        [DataMember]
        public int SubmissionId { get; set; }

        /// <summary>The submission before this one (0: none).</summary>
        [DataMember]
        public int PrevSubmissionId { get; set; }

        /// <summary>The unique id of the submission.</summary>
        [DataMember]
        public string SubmissionUniqueId { get; set; }

        /// <summary>The submitting user.</summary>
        [DataMember]
        public int UserId { get; set; }

        /// <summary>The action (the button) the submission was made with.</summary>
        [DataMember]
        public string Action { get; set; }

        /// <summary>The submitter's comment.</summary>
        [DataMember]
        public string Comment { get; set; }

        /// <summary>The address the submission came from.</summary>
        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>The attachments the submission removes.</summary>
        [DataMember]
        public int[] AttachmentToRemove { get; set; }

        /// <summary>What made the submission.</summary>
        [DataMember]
        public TypeofSubmission TypeofSubmission { get; set; }

        /// <summary>When the submission was made (UTC).</summary>
        [DataMember]
        public DateTime CreationDate { get; set; }

        /// <summary>The person outside the forms users who submitted, if any.</summary>
        [DataMember]
        public ExternalSubmitter ExternalSubmitter { get; set; }
    }
}
