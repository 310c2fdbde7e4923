namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_steps")]
    public partial class cf_bp_steps : IAggregateRoot
    {
        [Key]
        public int step_id { get; set; }
        public int auto_offline { get; set; }
        public virtual cf_bp_milestones cf_bp_milestones { get; set; }
        public virtual cf_bp_processes cf_bp_processes { get; set; }
        public virtual cf_bp_step_form_mapping cf_bp_step_form_mapping { get; set; }
        public virtual cf_bp_processes cf_bp_subprocesses_called { get; set; }
        public string definition_json { get; set; }
        /// <summary>The global repository profile a save-to-repository step signs in with (null: none, or a profile of the process).</summary>
        public int? global_profile_id { get; set; }
        [ForeignKey("global_profile_id")]
        public virtual global_lfrepo_profiles global_lfrepo_profiles { get; set; }
        public int is_deleted { get; set; }
        public int? is_firststep { get; set; }
        public int is_inactive { get; set; }
        public string name { get; set; }
        public int process_id { get; set; }
        public string step_sub_type { get; set; }
        public string step_type { get; set; }
        public string style_json { get; set; }
        public int? subprocess_id { get; set; }
        public Guid? unique_id { get; set; }

        /// <summary>Column is_deleted read and written as a flag.</summary>
        [NotMapped]
        public bool IsDeleted
        {
            get { return this.is_deleted == 1; }
            set { this.is_deleted = value ? 1 : 0; }
        }

        /// <summary>Column is_firststep read and written as a flag.</summary>
        [NotMapped]
        public bool IsFirstStep
        {
            get { return this.is_firststep == 1; }
            set { this.is_firststep = value ? 1 : 0; }
        }

        /// <summary>Column is_inactive read and written as a flag.</summary>
        [NotMapped]
        public bool IsInactive
        {
            get { return this.is_inactive == 1; }
            set { this.is_inactive = value ? 1 : 0; }
        }
    }
}
