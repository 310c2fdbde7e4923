/*
 * A formula subtype that adds an order string and two navigation collections, operands and
 * populated fields. The constructor starts both as empty HashSets, so a new instance never holds a
 * null collection.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public partial class field_typed_formula : formula
    {
        public field_typed_formula()
        {
            this.operands = new HashSet<member>();
            this.populated_fields = new HashSet<cf_fields>();
        }

        public virtual ICollection<member> operands { get; set; }
        public string order { get; set; }
        public virtual ICollection<cf_fields> populated_fields { get; set; }
    }
}
