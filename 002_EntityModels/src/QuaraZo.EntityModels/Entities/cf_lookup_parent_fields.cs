/*
 * Extends a lookup mapping with the parent field it reads and a trigger flag kept as a short.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public partial class cf_lookup_parent_fields : cf_field_column_mapping
    {
        public short is_trigger { get; set; }
        public int parent_field { get; set; }

        /// <summary>Column is_trigger read and written as a flag.</summary>
        [NotMapped]
        public bool IsTrigger
        {
            // Only 1 reads as true; the setter casts because 1 and 0 are int literals.
            get { return this.is_trigger == 1; }
            set { this.is_trigger = value ? (short)1 : (short)0; }
        }
    }
}
