/*
 * Tracks one worker instance inside a main instance: its current process and step, routing status,
 * priority, type, and last update with the updating user's snapshot. Worker instances chain to one
 * another through a parent link and a previous link, and cf_bp_worker_instances_next lists the
 * instances that follow this one. History rows and resumable tasks are held as collections.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_worker_instances")]
    public partial class cf_bp_worker_instances : IAggregateRoot
    {
        public cf_bp_worker_instances()
        {
            // The history and resume collections start empty, so entries can be added to a new
            // worker instance before it is saved.
            this.cf_bp_worker_instance_history = new HashSet<cf_bp_worker_instance_history>();
            this.cf_bp_worker_instnc_to_resume = new HashSet<cf_bp_worker_instnc_to_resume>();
        }

        [Key]
        public int instance_id { get; set; }
        public bool AllowedToGetSubsequentStep { get; set; }
        public bool AttachToPersistentLayer { get; set; }
        public bool ExecuteCurrentStep { get; set; }
        public bool ToBeDeleted { get; set; }
        public int bp_instance_id { get; set; }
        public virtual cf_bp_main_instances cf_bp_main_instances { get; set; }
        public virtual cf_bp_steps cf_bp_steps { get; set; }
        public virtual ICollection<cf_bp_worker_instance_history> cf_bp_worker_instance_history { get; set; }
        public virtual cf_bp_worker_instances cf_bp_worker_instances_parent { get; set; }
        public virtual cf_bp_worker_instances cf_bp_worker_instances_prev { get; set; }
        /// <summary>The worker instances that follow this one (whose previous instance it is).</summary>
        public virtual ICollection<cf_bp_worker_instances> cf_bp_worker_instances_next { get; set; }
        public virtual ICollection<cf_bp_worker_instnc_to_resume> cf_bp_worker_instnc_to_resume { get; set; }
        public byte current_priority { get; set; }
        public int current_process_id { get; set; }
        public int current_step_id { get; set; }
        public int? group_id { get; set; }
        public int instance_type { get; set; }
        /// <summary>
        /// A nullable parent_instance_id lets a worker instance that has no parent store null here,
        /// alongside the parent navigation.
        /// </summary>
        public int? parent_instance_id { get; set; }
        public int? ref_instance_id { get; set; }
        public RoutingInstanceStatus status { get; set; }
        public DateTime? update_date { get; set; }
        public virtual cf_user_snapshot updated_by_snapshot { get; set; }
    }
}
