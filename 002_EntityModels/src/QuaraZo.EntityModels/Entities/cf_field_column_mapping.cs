/*
 * Ties a form field to a column of a lookup rule's data source, at a position;
 * cf_lookup_parent_fields and cf_lookup_populated_fields extend it with their own columns.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_field_column_mapping")]
    public partial class cf_field_column_mapping : IAggregateRoot
    {
        [Key]
        public int mapping_id { get; set; }
        /// <summary>
        /// A string, not a bool, despite the Is prefix.
        /// </summary>
        public string IsColumnTableExpanded { get; set; }
        public virtual cf_lookup_rules cf_lookup_rules { get; set; }
        public string external_datasource_column { get; set; }
        public int field_id { get; set; }
        public int form_id { get; set; }
        public int lookup_rule_id { get; set; }
        public int position { get; set; }
        public virtual cf_fields cf_fields { get; set; }
    }
}
