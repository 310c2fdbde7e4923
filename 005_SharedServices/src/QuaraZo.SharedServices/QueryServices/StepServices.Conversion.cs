/*
 * Turns a step entity into the StepOldDC data contract, filling only the fields the request asked
 * for. A null step gives null.
 */
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class StepServices
    {
        /// <summary>The step as the submissions show it (<see cref="StepOldDC"/>), with the selected fields.</summary>
        public StepOldDC ConvertToDataContract(cf_bp_steps cf_s)
        {
            if (cf_s == null)
            {
                return null;
            }
            var step = new StepOldDC();
            var fields = _FieldSelector.GetFieldsRequested();
            // No field list, or a list holding only "all" in any letter case (for example "ALL"),
            // means every field and is passed on as a null list.
            bool all = fields == null || (fields.Length == 1 && string.Compare(fields[0], "all", true) == 0);
            step.GetAllDataFromDb(cf_s, all ? null : fields);
            return step;
        }
    }
}
