/*
 * One approver entry held by a cf_bp_worker_instnc_to_resume: a team, a user snapshot, or both.
 * Both ids and both navigations are nullable.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_instance_approvers")]
    public partial class cf_bp_instance_approvers : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public virtual cf_user_snapshot cf_user_snapshot { get; set; }
        public virtual team team { get; set; }
        public int? team_id { get; set; }
        public int? user_snapshot_id { get; set; }
    }
}
