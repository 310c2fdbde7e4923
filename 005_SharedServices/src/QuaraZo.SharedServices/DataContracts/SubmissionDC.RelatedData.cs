using System.ComponentModel;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    public partial class SubmissionDCListResponse
    {
        /// <summary>How many submissions the listing was asked for (the grid's page size).</summary>
        [DataMember(Name = "gridLoadLimit")]
        public int? GridLoadLimit { get; set; }
    }

    public partial class SubmissionDC
    {
        /// <summary>The payments taken with the submission.</summary>
        [DataMember(Name = "paymentHistory", EmitDefaultValue = false)]
        public PaymentHistoryDCList paymentHistory { get; set; }

        /// <summary>The process instance the submission belongs to.</summary>
        [DataMember(Name = "instance", EmitDefaultValue = false)]
        public MainInstanceDC MainInstance { get; set; }

        /// <summary>The execution of the step the submission completed.</summary>
        [DataMember(Name = "stepExecution", EmitDefaultValue = false)]
        public WorkerInstanceHistoryDC WorkerInstanceHistory { get; set; }

        /// <summary>The task the submission completed, as it was archived.</summary>
        [DataMember(Name = "workerResumeArchive", EmitDefaultValue = false)]
        public WorkerResumeArchiveDC WorkerResumeArchive { get; set; }

        /// <summary>The name the user gave the draft (a saved, not yet submitted form).</summary>
        [DataMember(Name = "draftName", EmitDefaultValue = false)]
        public string DraftName { get; set; }

        /// <summary>
        /// Unlike the other members here, EmitDefaultValue is left at its default, so "priority" is
        /// always written, as null when no priority is set. As a byte, it holds only 0 to 255.
        /// </summary>
        [DataMember(Name = "priority")]
        public byte? Priority { get; set; }
    }
}
