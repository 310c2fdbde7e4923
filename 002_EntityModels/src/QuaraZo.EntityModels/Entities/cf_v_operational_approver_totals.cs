/*
 * Maps a cf_v_operational_approver_totals row: three nullable counts (dueWithin24Hours, onTime,
 * overdue) for a name linked to a cf_user_snapshot, and an isDeleted flag.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_operational_approver_totals")]
    public partial class cf_v_operational_approver_totals : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int? dueWithin24Hours { get; set; }
        public bool isDeleted { get; set; }
        public string name { get; set; }
        public int? onTime { get; set; }
        public int? overdue { get; set; }
        public virtual cf_user_snapshot userSnapshot { get; set; }
    }
}
