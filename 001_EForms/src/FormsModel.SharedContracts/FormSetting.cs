using System.Xml;
using QuaraZo.CommonUtils;

namespace FormsModel.SharedContracts
{
    /// <summary>
    /// What a form page is generated for: the form, the process step and instance it runs in, the submission it shows,
    /// the mode it is shown in, and the request it is shown to (filled by the form generator from the HTTP context).
    /// </summary>
    public class FormSetting
    {
        /// <summary>
        /// The mode a form is shown in. <see cref="Lock"/> and <see cref="UnpublishedProcess"/> are flags the form generator
        /// adds to or takes from another mode.
        /// </summary>
        public enum Mode
        {
            NewForm = 0,
            Preview,
            Public,
            ProcessForm,
            EditForm,
            LoadForm,
            DraftForm,
            ReadOnly,
            View,
            ViewDraft,
            Edit,
            EditDraft,
            EditSubmission,
            SubmissionEdit,
            CommittedSubmission,
            Print,
            UserTask,
            TaskReview,
            AwaitingInput,
            ViewTaskStatus,
            DoParticipationStep,
            ViewAndWorkOnParticipationTaskSubmission,
            PerformanceDashboard,
            ExternalPage,
            EmailDataOnly,
            UploadOnly,
            AddByAPI,
            ModernForm,
            FormSubmissionLinkMode,
            PublicProcessLinkMode,
            StagingView,
            Versioning,
            SubmissionValidation,
            Lock = 0x100,
            UnpublishedProcess = 0x200
        }

        public int FormId { get; set; }
        public string FormUniqueId { get; set; }
        public Mode FormMode { get; set; }
        public int ProcessId { get; set; }
        public int StepId { get; set; }
        public string StepName { get; set; }
        public int RoutingInstanceId { get; set; }
        public int WorkerInstanceId { get; set; }
        public string RoutingResumeId { get; set; }
        public int SubmissionId { get; set; }
        public bool AppendFormData { get; set; }
        public bool IsDraft { get; set; }
        public bool IsPreview { get; set; }
        public bool IsThumbnail { get; set; }
        public bool AllSectionsReadonly { get; set; }
        public bool HideDownloadUrl { get; set; }
        public string Timezone { get; set; }
        public string RedirectUrl { get; set; }
        /// <summary>The process data the form is filled from (an empty data set of the form when null).</summary>
        public XmlDocument previousXml { get; set; }
        /// <summary>The form's JSON (designer) when a form not yet saved is previewed.</summary>
        public string previewForm { get; set; }
        public string _jsonDataAfterForm { get; set; }
        public bool isThemePreview { get; set; }
        /// <summary>The page's unique id (the key of its session variables); a new one when null.</summary>
        public string uniqueId { get; set; }

        // of the request the form is generated for
        public string Sid { get; set; }
        public ObnevioIdentity identity { get; set; }
        public string locale { get; set; }
        public string rootUrl { get; set; }
        public string ApplicationPath { get; set; }
        public bool isSecureConnection { get; set; }
    }
}
