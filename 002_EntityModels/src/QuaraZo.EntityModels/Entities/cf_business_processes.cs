/*
 * Holds one business process: its names, description and style, creator and updaters with their
 * snapshots, and its activated, archived, deleted and published state. It also keeps retention
 * settings for instance data and statistics, notification templates, is_savetolf options, storage
 * volume and tenant. Child cf_bp_processes rows, data sources, view profiles, dashboards,
 * repository profiles, report mappings and blob cache entries are held as collections.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_business_processes")]
    public partial class cf_business_processes : IAggregateRoot
    {
        public cf_business_processes()
        {
            // All seven collections start empty, so a new process can gather child rows before it
            // is saved.
            this.cf_bp_processes = new HashSet<cf_bp_processes>();
            this.cf_external_datasources = new HashSet<cf_external_datasources>();
            this.cf_view_profile_by_bp = new HashSet<cf_view_profile_by_bp>();
            this.dashboard = new HashSet<dashboard>();
            this.global_lfrepo_profiles = new HashSet<global_lfrepo_profiles>();
            this.static_report_process_mapping = new HashSet<static_report_process_mapping>();
            this.cf_blobcache = new HashSet<cf_blobcache>();
        }

        [Key]
        public int bp_id { get; set; }
        public int attachment_migration_status { get; set; }
        public virtual ICollection<cf_bp_processes> cf_bp_processes { get; set; }
        public virtual ICollection<cf_external_datasources> cf_external_datasources { get; set; }
        public virtual ICollection<cf_view_profile_by_bp> cf_view_profile_by_bp { get; set; }
        public virtual cf_volumes cf_volumes { get; set; }
        public string created_by { get; set; }
        public virtual cf_user_snapshot creator_snapshot { get; set; }
        public string custom_error_msg { get; set; }
        public virtual ICollection<dashboard> dashboard { get; set; }
        public DateTime? date_created { get; set; }
        public DateTime? date_updated { get; set; }
        public string description { get; set; }
        public int? faq_group_id { get; set; }
        public string faq_group_name { get; set; }
        public faq_options? faq_options { get; set; }
        public string friendly_bp_id_col { get; set; }
        public string friendly_name { get; set; }
        public virtual ICollection<global_lfrepo_profiles> global_lfrepo_profiles { get; set; }
        public bool hide_history_from_initiator { get; set; }
        public bool hide_history_from_participant { get; set; }
        /// <summary>
        /// Each retention setting pairs a nullable day count with a bool switch; the column types
        /// do not require a day count when the switch is on.
        /// </summary>
        public int? instance_data_retention_days { get; set; }
        public bool instance_data_retention_enabled { get; set; }
        public int? instance_stats_retention_days { get; set; }
        public bool instance_stats_retention_enabled { get; set; }
        public int is_activated { get; set; }
        public int is_archived { get; set; }
        public int is_deleted { get; set; }
        public int is_savetolf { get; set; }
        public int is_savetolf_xml_included { get; set; }
        /// <summary>
        /// These two switches are stored as byte, not int like is_activated, and have no bool
        /// wrapper, so code compares them with numbers directly.
        /// </summary>
        public byte is_suspend_notification_enabled { get; set; }
        public byte is_terminal_notification_enabled { get; set; }
        public int is_triggerpublic { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Unlike date_updated and status_date_updated, pm_date_updated is not nullable, so every
        /// row must hold a value here.
        /// </summary>
        public DateTime pm_date_updated { get; set; }
        public short savetolf_format { get; set; }
        public virtual ICollection<static_report_process_mapping> static_report_process_mapping { get; set; }
        public DateTime? status_date_updated { get; set; }
        public string status_updated_by { get; set; }
        public virtual cf_user_snapshot status_updater_snapshot { get; set; }
        public int? storage_type { get; set; }
        public string style_json { get; set; }
        public string suspend_email_template { get; set; }
        public int? tenant_id { get; set; }
        public string terminal_email_template { get; set; }
        public Guid? unique_id { get; set; }
        public short? update_option { get; set; }
        public string updated_by { get; set; }
        public virtual cf_user_snapshot updater_snapshot { get; set; }
        public int? volume_id { get; set; }
        public bool IsPublished { get; set; }
        public virtual ICollection<cf_blobcache> cf_blobcache { get; set; }

        /// <summary>Column is_deleted read and written as a flag.</summary>
        [NotMapped]
        public bool IsDeleted
        {
            // Only a stored 1 counts as deleted; any other number, such as 2, reads as false.
            get { return this.is_deleted == 1; }
            // Writes only 1 or 0, so this property never stores any other value.
            set { this.is_deleted = value ? 1 : 0; }
        }

        /// <summary>Column is_triggerpublic read and written as a flag.</summary>
        [NotMapped]
        public bool IsTriggerPublic
        {
            // Uses the same 1-or-0 rule for is_triggerpublic. Both wrappers are NotMapped, so
            // queries translated to SQL must filter on the int columns instead.
            get { return this.is_triggerpublic == 1; }
            set { this.is_triggerpublic = value ? 1 : 0; }
        }
    }
}
