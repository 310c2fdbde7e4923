/*
 * Represents one instance of a process: its title, initiator, start, end and last-acted dates, and
 * an int status. It ties to its cf_bp_processes definition and to a cf_user_snapshot through
 * user_snapshot_id. Its worker instances and submissions are held as collections, and two flags
 * record whether its statistics and its submission data have been removed.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_main_instances")]
    public partial class cf_bp_main_instances : IAggregateRoot
    {
        /// <summary>
        /// Both child sets start empty, so a new instance can take worker instances and submissions
        /// before it is saved.
        /// </summary>
        public cf_bp_main_instances()
        {
            this.cf_bp_worker_instances = new HashSet<cf_bp_worker_instances>();
            this.cf_submissions = new HashSet<cf_submissions>();
        }

        [Key]
        public int bp_instance_id { get; set; }
        public string bp_name { get; set; }
        public virtual cf_bp_processes cf_bp_processes { get; set; }
        public virtual ICollection<cf_bp_worker_instances> cf_bp_worker_instances { get; set; }
        public virtual ICollection<cf_submissions> cf_submissions { get; set; }
        public virtual cf_user_snapshot cf_user_snapshot { get; set; }
        public DateTime? end_date { get; set; }
        public DateTime? lastacted_date { get; set; }
        public int process_id { get; set; }
        public int? ref_bp_instance_id { get; set; }
        public DateTime? start_date { get; set; }
        public bool stats_removed { get; set; }
        public int status { get; set; }
        public bool submission_data_removed { get; set; }
        public string title { get; set; }
        public string initiator { get; set; }
        public int user_snapshot_id { get; set; }
    }
}
