/*
 * Represents one resumable task of a worker instance: its step and form, owner snapshot or team,
 * priority, due and assign dates, and status. It also holds draft and last-submission ids and
 * resume_count, the number of times it has been resumed. It is keyed by the string resume_id and
 * lists its approvers as cf_bp_instance_approvers.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_worker_instnc_to_resume")]
    public partial class cf_bp_worker_instnc_to_resume : IAggregateRoot
    {
        public cf_bp_worker_instnc_to_resume()
        {
            // Starts the approver set empty, so approvers can be added while the task is being
            // created.
            this.cf_bp_instance_approvers = new HashSet<cf_bp_instance_approvers>();
        }

        [Key]
        public string resume_id { get; set; }
        public virtual ICollection<cf_bp_instance_approvers> cf_bp_instance_approvers { get; set; }
        public virtual cf_bp_worker_instances cf_bp_worker_instances { get; set; }
        public virtual cf_submissions cf_submissions { get; set; }
        public byte current_priority { get; set; }
        public DateTime? date_created { get; set; }
        public int? draft_id { get; set; }
        public DateTime? due_date { get; set; }
        public int? form_id { get; set; }
        public int? last_submission_id { get; set; }
        public int? owner_snapshot_id { get; set; }
        public int resume_count { get; set; }
        public WorkerInstanceToResumeStatus status { get; set; }
        public int step_id { get; set; }
        public string step_name { get; set; }
        public virtual cf_user_snapshot task_owner_snapshot { get; set; }
        public virtual team team { get; set; }
        public int? team_id { get; set; }
        public int worker_instance_id { get; set; }
        public string form_name { get; set; }
        public DateTime? assign_date { get; set; }
        public int bp_worker_instance_id { get; set; }
    }
}
