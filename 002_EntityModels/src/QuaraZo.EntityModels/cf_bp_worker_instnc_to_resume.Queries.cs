using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instnc_to_resume
    {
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
