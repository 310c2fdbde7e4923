/*
 * Maps a row of table cf_rule_criterion by its key id, with plain columns and no navigation
 * properties.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_rule_criterion")]
    public partial class cf_rule_criterion : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int field_id { get; set; }
        /// <summary>
        /// The @ lets the C# keyword operator be the property name, and so the column name.
        /// </summary>
        public string @operator { get; set; }
        public string answer { get; set; }
        public int position { get; set; }
        public string type { get; set; }
    }
}
