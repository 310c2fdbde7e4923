/*
 * Extends a lookup mapping with field_populated, the one column this subtype adds.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public partial class cf_lookup_populated_fields : cf_field_column_mapping
    {
        public int field_populated { get; set; }
    }
}
