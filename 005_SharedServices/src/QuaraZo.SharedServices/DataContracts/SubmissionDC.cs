using QuaraZo.EntityModels;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "submissions", ItemName = "submission", Namespace = "")]
    public class SubmissionDCList : BaseModelList<SubmissionDC>
    {
    }

    [DataContract(Name = "submissionsResponse", Namespace = "")]
    public partial class SubmissionDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }
        [DataMember(Name = "submissions")]
        public SubmissionDCList SubmissionsDCList { get; set; }
    }

    [DataContract(Name = "submission", Namespace = "")]
    public partial class SubmissionDC
    {
        /// <summary>
        /// Submission Id
        /// </summary>
        [DataMember(Name = "id")]
        public int Id { get; set; }
        /// <summary>
        /// Process Id of the submission
        /// </summary>
        [DataMember(Name = "processId")]
        public Nullable<int> ProcessId { get; set; }

        /// <summary>
        /// Step Id of the submission
        /// </summary>
        [DataMember(Name = "stepId")]
        public Nullable<int> StepId { get; set; }

        /// <summary>
        /// Form Id of the submission.
        /// </summary>
        [DataMember(Name = "formId")]
        public Nullable<int> FormId { get; set; }

        /// <summary>
        /// The date that the submission was created.
        /// </summary>
        [DataMember(Name = "dateCreated")]
        public Nullable<DateTime> DateCreated { get; set; }

        /// <summary>
        /// The user information who created submissions.
        /// </summary>
        [DataMember(Name = "createdBy")]
        public UserDC CreatedBy { get; set; }

        /// <summary>
        /// The status of the submission.  Response with string if available.
        /// </summary>
        [DataMember(Name = "status")]
        public SubmissionStatus Status { get; set; }

        [DataMember(Name = "draftEmail")]
        [DefaultValue("__NA")]
        public string DraftEmail { get; set; }

        /// <summary>
        /// Whether the submission is a draft form.
        /// </summary>
        [DataMember(Name = "isDraft")]
        public bool? IsDraft { get; set; }
        /// <summary>
        /// Action taken before submission is being routed
        /// </summary>
        [DataMember(Name = "action")]
        [DefaultValue("__NA")]
        public string Action { get; set; }
        /// <summary>
        /// Comments taken before submission is being routed
        /// </summary>
        [DataMember(Name = "comment")]
        [DefaultValue("__NA")]
        public string Comment { get; set; }

        /// <summary>
        /// Step of submission
        /// </summary>
        [DataMember(Name = "step")]
        public StepOldDC Step { get; set; }
        /// <summary>
        /// Start date of current step.
        /// </summary>
        [DataMember(Name = "stepStartTime")]
        public Nullable<DateTime> StepStartTime { get; set; }
        /// <summary>
        /// Time elapsed since step was started.
        /// </summary>
        [DataMember(Name = "elapsedTime")]
        public Nullable<TimeSpan> ElapsedTime { get; set; }
        [DataMember(Name = "workerInstanceId")]
        public int WorkerInstanceId { get; set; }
        [DataMember(Name = "isReassignHistory")]
        public Nullable<bool> IsReassignHistory { get; set; }
        [DataMember(Name = "reassignedTo")]
        public UserDC ReassignedTo { get; set; }

        /// <summary>
        /// Returns the IP Address of the submission. 
        /// </summary>
        [DataMember(Name = "ipAddress")]
        [DefaultValue("__NA")]
        public string IpAddress { get; set; }
    }
}
