/*
 * Holds one form: its layout, styling, scripts, notification email, theme and a unique_id Guid,
 * with its fields, rules, lookup tokens, processes and per-page save records. Three int or short
 * columns are read through unmapped bool wrappers that treat only 1 as true and write 1 or 0.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_forms")]
    public partial class cf_forms : IAggregateRoot
    {
        public cf_forms()
        {
            // Starts all five collections empty so a new form can be filled before it is saved.
            this.cf_bp_processes = new HashSet<cf_bp_processes>();
            this.cf_fields = new HashSet<cf_fields>();
            this.cf_lookup_tokens = new HashSet<cf_lookup_tokens>();
            this.cf_rules = new HashSet<cf_rules>();
            this.cf_forms_updated_info = new HashSet<cf_forms_updated_info>();
        }

        [Key]
        public int form_id { get; set; }
        public bool IsEmailNotifySet { get; set; }
        public bool IsPublic { get; set; }
        public int? auto_index { get; set; }
        public virtual ICollection<cf_bp_processes> cf_bp_processes { get; set; }
        public virtual ICollection<cf_fields> cf_fields { get; set; }
        public virtual ICollection<cf_forms_updated_info> cf_forms_updated_info { get; set; }
        public virtual ICollection<cf_lookup_tokens> cf_lookup_tokens { get; set; }
        public virtual ICollection<cf_rules> cf_rules { get; set; }
        public virtual cf_theme cf_theme { get; set; }
        public virtual cf_thumbnails cf_thumbnails { get; set; }
        public string component { get; set; }
        public string created_by { get; set; }
        public string custom_css { get; set; }
        public string custom_error_msg { get; set; }
        /// <summary>
        /// date_created is required while date_updated is nullable, so a form that was never
        /// updated has no update date.
        /// </summary>
        public DateTime date_created { get; set; }
        public DateTime? date_updated { get; set; }
        public string description { get; set; }
        public string email_add { get; set; }
        public string email_txt { get; set; }
        public string form_js { get; set; }
        public FormType form_type { get; set; }
        public int? form_width { get; set; }
        public string friendly_name { get; set; }
        public int is_headershown { get; set; }
        /// <summary>
        /// A short, unlike the int flag columns beside it, so IsResponsive casts to short when
        /// writing.
        /// </summary>
        public short is_responsive { get; set; }
        public int is_triggerform { get; set; }
        public string json_data { get; set; }
        public string label_pos { get; set; }
        public int? label_width { get; set; }
        public string name { get; set; }
        public string pagination_options { get; set; }
        public string preview_css { get; set; }
        public string preview_logo { get; set; }
        public int? preview_theme_id { get; set; }
        public string saveMode { get; set; }
        public string tags { get; set; }
        public int? theme_id { get; set; }
        public string title { get; set; }
        public Guid unique_id { get; set; }
        public string update_by { get; set; }
        /// <summary>
        /// A cf_user_snapshot navigation; update_by keeps a separate string.
        /// </summary>
        public virtual cf_user_snapshot updater_snapshot { get; set; }
        /// <summary>
        /// A nullable enum, so a form may have no validation level.
        /// </summary>
        public ValidationLevel? validation_level { get; set; }
        public string wrapper { get; set; }

        /// <summary>Column is_headershown read and written as a flag.</summary>
        [NotMapped]
        public bool IsHeaderShown
        {
            // Only 1 reads as true; 0 or any other value is false.
            get { return this.is_headershown == 1; }
            set { this.is_headershown = value ? 1 : 0; }
        }

        /// <summary>Column is_responsive read and written as a flag.</summary>
        [NotMapped]
        public bool IsResponsive
        {
            get { return this.is_responsive == 1; }
            // The casts are needed because a conditional of two int literals is an int, which
            // cannot be stored in a short without one.
            set { this.is_responsive = value ? (short)1 : (short)0; }
        }

        /// <summary>Column is_triggerform read and written as a flag.</summary>
        [NotMapped]
        public bool IsTriggerForm
        {
            // Same 1-only read as the other wrappers; the property is unmapped, so queries must
            // filter on is_triggerform.
            get { return this.is_triggerform == 1; }
            set { this.is_triggerform = value ? 1 : 0; }
        }
    }
}
