/*
 * Keeps an archived task that uses the same resume_id key and many of the same fields as
 * cf_bp_worker_instnc_to_resume: step name, owner, team, priority, due date, status and draft id.
 * It adds a separate int id, the archive date, an int reason code and the user snapshot that
 * archived it.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_worker_instnc_to_resume_archive")]
    public partial class cf_bp_worker_instnc_to_resume_archive : IAggregateRoot
    {
        [Key]
        public string resume_id { get; set; }
        public virtual cf_bp_worker_instances cf_bp_worker_instances { get; set; }
        public int id { get; set; }
        public string step_name { get; set; }
        public DateTime archive_date { get; set; }
        public int archive_reason { get; set; }
        public virtual cf_user_snapshot archived_by { get; set; }
        public int bp_worker_instance_id { get; set; }
        public virtual cf_submissions cf_submissions { get; set; }
        public byte current_priority { get; set; }
        public int? draft_id { get; set; }
        public DateTime? due_date { get; set; }
        public int? owner_snapshot_id { get; set; }
        public WorkerInstanceToResumeStatus status { get; set; }
        public virtual team team { get; set; }
        public int? team_id { get; set; }
    }
}
