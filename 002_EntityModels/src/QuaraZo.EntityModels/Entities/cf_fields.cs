/*
 * Holds one field of a form (form_id, cf_forms) with its display, validation and range settings,
 * its lookup mappings and an optional typed formula. Several yes/no settings are stored as
 * nullable int columns and read through unmapped bool wrappers. Others (IsHidden, IsUnique,
 * readonly_value) are plain bool columns that need no wrapper.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_fields")]
    public partial class cf_fields : IAggregateRoot
    {
        public cf_fields()
        {
            // Starts the mappings empty so a new field can take them before it is saved.
            this.cf_field_column_mapping = new HashSet<cf_field_column_mapping>();
        }

        [Key]
        public int field_id { get; set; }
        public bool IsDigits { get; set; }
        public bool IsHidden { get; set; }
        public string IsNumberStringUsedAsText { get; set; }
        public bool IsSeparatorEnabled { get; set; }
        public bool IsUnique { get; set; }
        public string MemberPath { get; set; }
        /// <summary>
        /// A bool column of its own; the nullable int show_time is a separate column, and neither
        /// is derived from the other.
        /// </summary>
        public bool ShowTime { get; set; }
        public string SignatureOptionLoadDefaultSignature { get; set; }
        /// <summary>
        /// An int with no bool wrapper, unlike the is_* columns below.
        /// </summary>
        public int allow_QR { get; set; }
        public int append_choices { get; set; }
        public int? attribute_id { get; set; }
        public virtual cf_bp_dataset cf_bp_dataset { get; set; }
        public virtual ICollection<cf_field_column_mapping> cf_field_column_mapping { get; set; }
        public virtual cf_forms cf_forms { get; set; }
        public string choices { get; set; }
        public string class_names { get; set; }
        public int? cols { get; set; }
        public string component { get; set; }
        public string currency_format { get; set; }
        public string custom_field_name { get; set; }
        public string default_value { get; set; }
        public virtual field_typed_formula field_typed_formula { get; set; }
        /// <summary>
        /// Nullable, since a field need not have a typed formula; field_typed_formula is its
        /// navigation.
        /// </summary>
        public int? field_typed_formula_id { get; set; }
        public string file_extensions { get; set; }
        public int? file_max_size { get; set; }
        public int form_id { get; set; }
        public string format { get; set; }
        public string helptext { get; set; }
        public int? hide_section_label { get; set; }
        public int? is_otherallowed { get; set; }
        public int? is_previousdatapreserved { get; set; }
        public int? is_readonly { get; set; }
        public int? is_required { get; set; }
        public int? is_valueused { get; set; }
        public string label { get; set; }
        public string layout { get; set; }
        public int? length { get; set; }
        public int? max_decimal_digits { get; set; }
        public string other_choice { get; set; }
        public int position { get; set; }
        /// <summary>
        /// Three pairs of range bounds, by type: date-time, decimal and int, each bound nullable.
        /// </summary>
        public DateTime? range_datetime_max { get; set; }
        public DateTime? range_datetime_min { get; set; }
        public decimal? range_decimal_max { get; set; }
        public decimal? range_decimal_min { get; set; }
        public int? range_max { get; set; }
        public int? range_min { get; set; }
        public string range_type { get; set; }
        public int? rows { get; set; }
        public string settings { get; set; }
        public int? show_time { get; set; }
        public int? size { get; set; }
        public string subfields { get; set; }
        public string sublabel { get; set; }
        public string tooltip { get; set; }
        public string type { get; set; }
        public string validation_pattern { get; set; }
        public string wrapper { get; set; }
        public string field_display_type { get; set; }
        public bool readonly_value { get; set; }

        /// <summary>Column is_otherallowed read and written as a flag.</summary>
        [NotMapped]
        public bool IsOtherAllowed
        {
            // True only when the column is exactly 1; null, 0 or any other number reads as false,
            // so a stored 2 gives false.
            get { return this.is_otherallowed == 1; }
            // Always writes 1 or 0, never null, so reading a null flag and writing it back stores
            // 0.
            set { this.is_otherallowed = value ? 1 : 0; }
        }

        /// <summary>Column is_previousdatapreserved read and written as a flag.</summary>
        [NotMapped]
        public bool IsPreviousDataPreserved
        {
            // Same rule as IsOtherAllowed: only 1 reads as true.
            get { return this.is_previousdatapreserved == 1; }
            set { this.is_previousdatapreserved = value ? 1 : 0; }
        }

        /// <summary>Column is_readonly read and written as a flag.</summary>
        [NotMapped]
        public bool IsReadOnly
        {
            // Same rule as IsOtherAllowed; the property is unmapped, so queries must filter on
            // is_readonly itself.
            get { return this.is_readonly == 1; }
            set { this.is_readonly = value ? 1 : 0; }
        }

        /// <summary>Column is_required read and written as a flag.</summary>
        [NotMapped]
        public bool IsRequired
        {
            // Setting false stores 0, so a field whose is_required was null holds 0 after any set.
            get { return this.is_required == 1; }
            set { this.is_required = value ? 1 : 0; }
        }

        /// <summary>Column is_valueused read and written as a flag.</summary>
        [NotMapped]
        public bool IsValueUsed
        {
            // Same 1-or-0 write as the other wrappers; is_valueused stays null until it is set.
            get { return this.is_valueused == 1; }
            set { this.is_valueused = value ? 1 : 0; }
        }
    }
}
