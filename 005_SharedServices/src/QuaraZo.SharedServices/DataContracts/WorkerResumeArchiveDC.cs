using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A task that is no longer open (cf_bp_worker_instnc_to_resume_archive): the step it waited at, its team and due date
    /// as they were, and when and why it was archived.
    /// </summary>
    [DataContract(Name = "workerresumeArchive", Namespace = "")]
    public class WorkerResumeArchiveDC
    {
        [DataMember(Name = "resumeId")]
        [DefaultValue("__NA")]
        public string ResumeId { get; set; }

        [DataMember(Name = "stepName")]
        [DefaultValue("__NA")]
        public string StepName { get; set; }

        [DataMember(Name = "team", EmitDefaultValue = false)]
        public TeamDC Team { get; set; }

        [DataMember(Name = "dueDate")]
        public DateTime? DueDate { get; set; }

        [DataMember(Name = "priority")]
        public int? Priority { get; set; }

        [DataMember(Name = "status")]
        public int? Status { get; set; }

        [DataMember(Name = "archiveDate")]
        public DateTime? ArchiveDate { get; set; }

        [DataMember(Name = "archiveReason")]
        public int? ArchiveReason { get; set; }
    }
}
