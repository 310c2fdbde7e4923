/*
 * Defines one milestone of a process: a name, background color, end marker text and ordering value
 * m_order. Here is_deleted is a plain int, with no bool wrapper like the one on cf_bp_processes.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_milestones")]
    public partial class cf_bp_milestones : IAggregateRoot
    {
        [Key]
        public int milestone_id { get; set; }
        public string bg_color { get; set; }
        public string ends_at { get; set; }
        public int is_deleted { get; set; }
        public int m_order { get; set; }
        public string name { get; set; }
        public int process_id { get; set; }
    }
}
