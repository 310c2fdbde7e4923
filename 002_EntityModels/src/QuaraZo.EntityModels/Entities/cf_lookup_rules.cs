/*
 * Holds one lookup rule: the data source it reads (a table or a stored procedure, both
 * cf_external_datasources), its sort, flags and position. The field mappings and tokens that point
 * back to it by lookup_rule_id hang off it as collections.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_lookup_rules")]
    public partial class cf_lookup_rules : IAggregateRoot
    {
        public cf_lookup_rules()
        {
            // Starts both collections empty so a new rule can take mappings and tokens before it
            // is saved.
            this.cf_field_column_mapping = new HashSet<cf_field_column_mapping>();
            this.cf_lookup_tokens = new HashSet<cf_lookup_tokens>();
        }

        [Key]
        public int lookup_rule_id { get; set; }
        public bool IsAutoFillHidden { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsSortAscending { get; set; }
        public virtual cf_external_datasources cf_external_datasources { get; set; }
        public virtual ICollection<cf_field_column_mapping> cf_field_column_mapping { get; set; }
        public virtual ICollection<cf_lookup_tokens> cf_lookup_tokens { get; set; }
        public string created_by { get; set; }
        public DateTime? date_created { get; set; }
        public int external_datasource_id { get; set; }
        public int position { get; set; }
        /// <summary>
        /// Kept as a plain int with no navigation here.
        /// </summary>
        public int rule_id { get; set; }
        public string sort_by { get; set; }
    }
}
