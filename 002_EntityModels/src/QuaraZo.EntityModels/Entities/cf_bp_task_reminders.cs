/*
 * Records a reminder of process process_id. Its is_deleted is a bool, unlike the int soft-delete
 * columns of sibling tables such as cf_bp_signals.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_task_reminders")]
    public partial class cf_bp_task_reminders : IAggregateRoot
    {
        [Key]
        public int reminder_id { get; set; }
        public int process_id { get; set; }
        public bool is_deleted { get; set; }
    }
}
