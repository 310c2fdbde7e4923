using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_form_submissions
    {
        /// <summary>The form the submission was made on: the one recorded, else the one mapped to its step (0 when there is none).</summary>
        public int GetActualFormId()
        {
            return this.form_id ?? this.cf_bp_step_form_mapping?.form_id ?? 0;
        }
    }
}
