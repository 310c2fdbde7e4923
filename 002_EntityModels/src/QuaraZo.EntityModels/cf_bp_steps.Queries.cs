using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_steps
    {
        /// <summary>The step with the given id in the given process, or null.</summary>
        public static cf_bp_steps GetStepById(IEntityContext appContext, int processId, int stepId)
        {
            return appContext.GetPersistenceContext().cf_bp_steps.FirstOrDefault(s => s.process_id == processId && s.step_id == stepId);
        }

        /// <summary>The definition (JSON) of the step of the process (the step remembered by the repository), or null.</summary>
        public static string GetDefinitionStringOfStepMemoize(IEntityContext appContext, int processId, int stepId)
        {
            return appContext.BusinessProcessRepository.GetStepByIdMemoize(processId, stepId)?.definition_json;
        }
    }
}
