/*
 * Records one history entry of a worker instance: the step and process it was on, its status text,
 * start, finish and due dates, and its priority. It also holds the team and submission involved
 * and any external operation with its data. It can point to a
 * cf_bp_worker_instnc_to_resume_archive row through archived_worker_instnc_to_resume.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_worker_instance_history")]
    public partial class cf_bp_worker_instance_history : IAggregateRoot
    {
        [Key]
        public int history_id { get; set; }
        public int? archived_worker_instnc_to_resume { get; set; }
        public virtual cf_bp_steps cf_bp_steps { get; set; }
        public virtual cf_bp_worker_instances cf_bp_worker_instances { get; set; }
        public virtual cf_bp_worker_instnc_to_resume_archive cf_bp_worker_instnc_to_resume_archive { get; set; }
        public string external_op { get; set; }
        public string external_op_data1 { get; set; }
        public DateTime? finish_date { get; set; }
        public int instance_id { get; set; }
        public int? process_id { get; set; }
        public DateTime? start_date { get; set; }
        public string status { get; set; }
        public int? step_id { get; set; }
        public virtual cf_submissions submission { get; set; }
        public int? submission_id { get; set; }
        public int? team_id { get; set; }
        /// <summary>
        /// Unlike start_date and finish_date, task_first_assigned_date is not nullable, so every
        /// history row must carry a value here.
        /// </summary>
        public DateTime task_first_assigned_date { get; set; }
        public virtual team team { get; set; }
        public byte current_priority { get; set; }
        public DateTime? due_date { get; set; }
    }
}
