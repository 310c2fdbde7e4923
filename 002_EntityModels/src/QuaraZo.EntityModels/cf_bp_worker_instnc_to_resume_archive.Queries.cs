using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instnc_to_resume_archive
    {
        /// <summary>
        /// Why the archived task can no longer be opened: it was submitted (completed), its instance ended without it
        /// (cancelled), or it was taken away otherwise (invalidated).
        /// </summary>
        public FormsErrorCode GetErrorCodeForInvalidResume()
        {
            if (this.cf_submissions != null)
            {
                return FormsErrorCode.ErrorCode_TaskIsCompleted;
            }
            if (this.cf_bp_worker_instances != null && this.cf_bp_worker_instances.cf_bp_main_instances != null
                && this.cf_bp_worker_instances.cf_bp_main_instances.end_date.HasValue)
            {
                return FormsErrorCode.ErrorCode_TaskCancelled;
            }
            return FormsErrorCode.ErrorCode_TaskIsInvalidated;
        }
    }
}
