using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instance_history
    {
        /// <summary>The history row of the step the submission was made at, or null.</summary>
        public static cf_bp_worker_instance_history GetHistoryBySubmissionId(IEntityContext appContext, int submissionId)
        {
            return appContext.GetPersistenceContext().cf_bp_worker_instance_history.FirstOrDefault(h => h.submission_id == submissionId);
        }

        /// <summary>
        /// The history row of the step the submission was made at, or null; a row the context already holds is
        /// taken without asking the database.
        /// </summary>
        public static cf_bp_worker_instance_history GetHistoryBySubmissionIdMemoize(IEntityContext appContext, int submissionId)
        {
            var rows = appContext.GetPersistenceContext().cf_bp_worker_instance_history;
            return rows.Local.FirstOrDefault(h => h.submission_id == submissionId) ?? rows.FirstOrDefault(h => h.submission_id == submissionId);
        }
    }
}
