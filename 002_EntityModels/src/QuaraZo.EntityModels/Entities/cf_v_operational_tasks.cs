/*
 * Maps a cf_v_operational_tasks row: for a task name and stage, and a stepId that may be null, the
 * counts total, onTime, overdue, likelyOverdue and dueIn24Hrs as non-nullable ints.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_operational_tasks")]
    public partial class cf_v_operational_tasks : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int dueIn24Hrs { get; set; }
        public int likelyOverdue { get; set; }
        public int onTime { get; set; }
        public int overdue { get; set; }
        public string stage { get; set; }
        public int? stepId { get; set; }
        public string taskName { get; set; }
        public int total { get; set; }
    }
}
