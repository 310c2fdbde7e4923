/*
 * Names one custom error of the process whose bp_id it stores; error_id is its key, and it has no
 * navigation properties.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_custom_errors")]
    public partial class cf_bp_custom_errors : IAggregateRoot
    {
        [Key]
        public int error_id { get; set; }
        public int bp_id { get; set; }
        public string error_name { get; set; }
    }
}
