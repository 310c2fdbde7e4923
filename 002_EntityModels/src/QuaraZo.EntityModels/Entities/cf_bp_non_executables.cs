/*
 * Stores one non-executable object of a process as two JSON strings, its definition and its style.
 * It is keyed by object_id and tied to its process by process_id.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_non_executables")]
    public partial class cf_bp_non_executables : IAggregateRoot
    {
        [Key]
        public int object_id { get; set; }
        public string definition_json { get; set; }
        public int process_id { get; set; }
        public string style_json { get; set; }
    }
}
