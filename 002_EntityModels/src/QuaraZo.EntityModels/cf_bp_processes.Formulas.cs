using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_processes
    {
        /// <summary>The formulas of the fields of the process's forms, each once.</summary>
        public List<field_typed_formula> GetProcessFormulas()
        {
            return this.cf_forms.SelectMany(f => f.cf_fields).Where(f => f.field_typed_formula != null).Select(f => f.field_typed_formula).Distinct().ToList();
        }
    }
}
