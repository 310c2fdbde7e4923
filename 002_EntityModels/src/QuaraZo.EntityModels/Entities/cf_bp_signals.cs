/*
 * Defines one named signal of a process, with is_deleted kept as a raw int and no navigation back
 * to cf_bp_processes.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_signals")]
    public partial class cf_bp_signals : IAggregateRoot
    {
        [Key]
        public int signal_id { get; set; }
        public int is_deleted { get; set; }
        public string name { get; set; }
        public int process_id { get; set; }
    }
}
