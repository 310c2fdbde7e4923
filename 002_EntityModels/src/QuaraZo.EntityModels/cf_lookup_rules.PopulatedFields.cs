using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_lookup_rules
    {
        /// <summary>The fields the rule fills (its column mappings that are populated fields).</summary>
        [NotMapped]
        public IEnumerable<cf_lookup_populated_fields> cf_lookup_populated_fields
        {
            get { return cf_field_column_mapping.OfType<cf_lookup_populated_fields>(); }
        }
    }
}
