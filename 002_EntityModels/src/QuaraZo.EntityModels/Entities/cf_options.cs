/*
 * Stores a named string option value for a tenant; the key is id alone, so name and tenant are
 * ordinary columns.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_options")]
    public partial class cf_options : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string option_name { get; set; }
        public string option_value { get; set; }
        public int tenant_id { get; set; }
    }
}
