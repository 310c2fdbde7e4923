using System.Linq;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_processes
    {
        /// <summary>The process with the given id, with the related rows the mode names, or null.</summary>
        public static cf_bp_processes GetProcessByProcessId(IEntityContext appContext, int processId,
            ProcessPreLoading preLoadingMode = ProcessPreLoading.None)
        {
            return appContext.BusinessProcessRepository.GetProcessById(processId, preLoadingMode);
        }

        /// <summary>The main (top-level) process of the business process, or null.</summary>
        public static cf_bp_processes GetMainProcessOfBp(IEntityContext appContext, int bpId)
        {
            return appContext.BusinessProcessRepository.GetMainProcessOfBp(bpId);
        }

        /// <summary>The process that holds the attribute, with the related rows the mode names, or null.</summary>
        public static cf_bp_processes GetProcessByAttributeId(IEntityContext appContext, int attributeId, ProcessPreLoading preLoadingMode)
        {
            return appContext.BusinessProcessRepository.GetProcessByAttributeId(attributeId, preLoadingMode);
        }

        /// <summary>The first (by id) message start event of the process that the form triggers, or null.</summary>
        public cf_bp_steps GetFirstMessageStartEventByTriggerForm(cf_forms form)
        {
            return this.cf_bp_steps.Where(s => s.is_deleted == 0 && s.step_type == "startEvent" && s.step_sub_type == "message"
                && s.cf_bp_step_form_mapping != null && s.cf_bp_step_form_mapping.form_id == form.form_id).OrderBy(s => s.step_id).FirstOrDefault();
        }

        /// <summary>The process's step <paramref name="stepId"/> (not deleted) when it is a user task, else null.</summary>
        public cf_bp_steps CheckIfCurrentStepIsUserTask(int stepId)
        {
            return this.cf_bp_steps.FirstOrDefault(s => s.step_id == stepId && s.is_deleted == 0 && s.step_type == "userTask");
        }
    }
}
