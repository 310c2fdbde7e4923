/*
 * Maps a cf_submissions row: an action with its comment, creator, time, IP addresses, status,
 * priority and Guid unique_id, linked to an optional cf_bp_main_instances row, its cf_bp_data
 * rows, cf_bp_worker_instnc_to_resume rows, cf_user_snapshot, extended data and worker instance
 * history. The constructor fills all three collections with empty sets so child rows can be added
 * before the submission is saved.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_submissions")]
    public partial class cf_submissions : IAggregateRoot
    {
        public cf_submissions()
        {
            this.cf_bp_data = new HashSet<cf_bp_data>();
            this.cf_bp_worker_instnc_to_resume = new HashSet<cf_bp_worker_instnc_to_resume>();
            this.worker_instance_history = new HashSet<cf_bp_worker_instance_history>();
        }

        [Key]
        public int submission_id { get; set; }
        public string action { get; set; }
        /// <summary>
        /// Nullable, so a submission may stand with no cf_bp_main_instances row.
        /// </summary>
        public int? bp_instance_id { get; set; }
        public virtual ICollection<cf_bp_data> cf_bp_data { get; set; }
        public virtual cf_bp_main_instances cf_bp_main_instances { get; set; }
        public virtual ICollection<cf_bp_worker_instnc_to_resume> cf_bp_worker_instnc_to_resume { get; set; }
        public string cf_payment_history { get; set; }
        public virtual cf_user_snapshot cf_user_snapshot { get; set; }
        public string comment { get; set; }
        public string created_by { get; set; }
        public DateTime date_created { get; set; }
        public string ip_address { get; set; }
        /// <summary>
        /// Nullable: a submission need not name a previous submission.
        /// </summary>
        public int? prev_submission_id { get; set; }
        /// <summary>
        /// A byte, so priority ranges from 0 to 255.
        /// </summary>
        public byte priority { get; set; }
        public int status { get; set; }
        public DateTime? step_start_date { get; set; }
        public virtual submission_extended_data submission_extended_data { get; set; }
        /// <summary>The step execution that made this submission: the worker instance history row whose submission_id is this
        /// submission's (the relation of <see cref="worker_instance_history"/> and cf_bp_worker_instance_history.submission;
        /// EF6 maps no second navigation over that one foreign key).</summary>
        [NotMapped]
        public cf_bp_worker_instance_history submission_worker_instance_history
        {
            // Null when worker_instance_history holds no row; being NotMapped, it runs in memory
            // and cannot be used inside a LINQ to Entities query.
            get { return this.worker_instance_history.FirstOrDefault(); }
        }
        public int user_snapshot_id { get; set; }
        public virtual ICollection<cf_bp_worker_instance_history> worker_instance_history { get; set; }
        public string ip_address_internal { get; set; }
        public Guid unique_id { get; set; }
    }
}
