/*
 * Holds one token of a lookup rule: a data source column with its form, position, token type and
 * trigger flag.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_lookup_tokens")]
    public partial class cf_lookup_tokens : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public virtual cf_lookup_rules cf_lookup_rules { get; set; }
        public string external_datasource_column { get; set; }
        public int form_id { get; set; }
        /// <summary>
        /// A raw short with no bool wrapper here, unlike IsTrigger in cf_lookup_parent_fields.
        /// </summary>
        public short is_trigger { get; set; }
        public int lookup_rule_id { get; set; }
        public int position { get; set; }
        public string token_type { get; set; }
    }
}
