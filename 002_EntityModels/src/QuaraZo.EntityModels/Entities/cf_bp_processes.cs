/*
 * Holds one process definition: names, description, style and time-zone settings, the starting
 * entity, and its deleted, global and activated state. It owns the process's variables,
 * milestones, steps, transitions, lanes, reminders, forms and non-executable objects. It points to
 * its owning cf_business_processes row and can point to parent and root rows of this same type.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_processes")]
    public partial class cf_bp_processes : IAggregateRoot
    {
        /// <summary>
        /// Every collection starts empty, so code that builds a new process can add steps,
        /// transitions and other children to it directly.
        /// </summary>
        public cf_bp_processes()
        {
            this.cf_bp_dataset = new HashSet<cf_bp_dataset>();
            this.cf_bp_milestones = new HashSet<cf_bp_milestones>();
            this.cf_bp_non_executables = new HashSet<cf_bp_non_executables>();
            this.cf_bp_steps = new HashSet<cf_bp_steps>();
            this.cf_bp_swimming_lanes = new HashSet<cf_bp_swimming_lanes>();
            this.cf_bp_task_reminders = new HashSet<cf_bp_task_reminders>();
            this.cf_bp_transitions = new HashSet<cf_bp_transitions>();
            this.cf_forms = new HashSet<cf_forms>();
            this.cf_bp_main_instances = new HashSet<cf_bp_main_instances>();
        }

        [Key]
        public int process_id { get; set; }
        /// <summary>
        /// The @ prefix escapes the C# keyword namespace, so the property keeps that name.
        /// </summary>
        public string @namespace { get; set; }
        public int? bp_id { get; set; }
        public virtual ICollection<cf_bp_dataset> cf_bp_dataset { get; set; }
        public virtual ICollection<cf_bp_milestones> cf_bp_milestones { get; set; }
        public virtual ICollection<cf_bp_non_executables> cf_bp_non_executables { get; set; }
        /// <summary>
        /// Parent and root point to other rows of this same type; the ids parent_process_id and
        /// root_process_id beside them are nullable, so a process may have neither link.
        /// </summary>
        public virtual cf_bp_processes cf_bp_processes_parent { get; set; }
        public virtual cf_bp_processes cf_bp_processes_root { get; set; }
        public virtual ICollection<cf_bp_steps> cf_bp_steps { get; set; }
        public virtual ICollection<cf_bp_swimming_lanes> cf_bp_swimming_lanes { get; set; }
        public virtual ICollection<cf_bp_task_reminders> cf_bp_task_reminders { get; set; }
        public virtual ICollection<cf_bp_transitions> cf_bp_transitions { get; set; }
        public virtual cf_business_processes cf_business_processes { get; set; }
        public virtual ICollection<cf_forms> cf_forms { get; set; }
        public string customized_title { get; set; }
        public string description { get; set; }
        public string full_name { get; set; }
        public int is_activated { get; set; }
        public int is_deleted { get; set; }
        public int is_global { get; set; }
        public int? parent_process_id { get; set; }
        public string process_name { get; set; }
        public int? root_process_id { get; set; }
        public int? start_entity_id { get; set; }
        public virtual entity starting_entity { get; set; }
        public string style_json { get; set; }
        public string type { get; set; }
        public string tz_setting { get; set; }
        public Guid? unique_id { get; set; }
        public virtual cf_bp_lfrepo_profiles cf_bp_lfrepo_profiles { get; set; }
        public virtual ICollection<cf_bp_main_instances> cf_bp_main_instances { get; set; }
        public bool is_autoTriggered { get; set; }

        /// <summary>Column is_deleted read and written as a flag.</summary>
        [NotMapped]
        public bool IsDeleted
        {
            // Only a stored 1 reads as true; 0 and any other number, such as 2, read as false.
            get { return this.is_deleted == 1; }
            // Writes only 1 or 0, so setting false on a row that holds 2 stores 0.
            set { this.is_deleted = value ? 1 : 0; }
        }

        /// <summary>Column is_global read and written as a flag.</summary>
        [NotMapped]
        public bool IsGlobal
        {
            // Follows the same rule as IsDeleted. Being NotMapped, neither wrapper can be used in
            // queries translated to SQL, which must test the int columns instead.
            get { return this.is_global == 1; }
            set { this.is_global = value ? 1 : 0; }
        }
    }
}
