using System.Collections.Concurrent;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instnc_to_resume
    {
        /// <summary>The tasks claimed by a user of this program for the time of a submission, by resume id: the user's id.</summary>
        private static readonly ConcurrentDictionary<string, int> ClaimedTasks = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// The task <paramref name="resumeId"/> (null when there is none); with <paramref name="locking"/>, claimed for the user
        /// until <see cref="TryUnlockWorkerInstanceToResume"/>: false when another user holds it. Without, nothing is claimed
        /// and false is returned.
        /// </summary>
        public static bool TryClaimWorkerInstanceToResume(IEntityContext appContext, string resumeId, int userId, out cf_bp_worker_instnc_to_resume task, bool locking = true)
        {
            task = appContext.GetPersistenceContext().cf_bp_worker_instnc_to_resume.FirstOrDefault(r => r.resume_id == resumeId);
            if (task == null || !locking)
            {
                return false;
            }
            return ClaimedTasks.GetOrAdd(resumeId, userId) == userId;
        }

        /// <summary>Gives up the claim on the task <paramref name="resumeId"/>.</summary>
        public static bool TryUnlockWorkerInstanceToResume(IEntityContext appContext, string resumeId)
        {
            return ClaimedTasks.TryRemove(resumeId, out int userId);
        }

        /// <summary>The task waiting for the worker instance, or null.</summary>
        public static cf_bp_worker_instnc_to_resume GetInstanceResumedByWorkerIntanceId(IEntityContext appContext, int workerInstanceId)
        {
            return appContext.GetPersistenceContext().cf_bp_worker_instnc_to_resume.FirstOrDefault(r => r.worker_instance_id == workerInstanceId);
        }

        /// <summary>Gives the tasks on the form the form's new name.</summary>
        public static void UpdateFormName(IEntityContext appContext, int formId, string formName)
        {
            foreach (var resume in appContext.GetPersistenceContext().cf_bp_worker_instnc_to_resume.Where(r => r.form_id == formId).ToList())
            {
                resume.form_name = formName;
            }
        }

        /// <summary>
        /// The form the task shows: the one recorded on the task, else the one mapped to the step where its worker
        /// instance is (0 when there is none).
        /// </summary>
        public int GetActualFormId()
        {
            if (this.form_id.HasValue)
            {
                return this.form_id.Value;
            }
            var mapping = this.cf_bp_worker_instances?.cf_bp_steps?.cf_bp_step_form_mapping;
            return mapping?.form_id ?? 0;
        }
    }
}
