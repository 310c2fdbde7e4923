/*
 * Holds one target of a form rule: the field it acts on, the action, button, CSS classes, hidden
 * behaviour and validation settings, at a position. cf_rules holds these in its cf_rule_target
 * collection.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_rule_target")]
    public partial class cf_rule_target : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int field_id { get; set; }
        public string action { get; set; }
        public string button_name { get; set; }
        public string css_classes { get; set; }
        public string hidden_behavior { get; set; }
        public int position { get; set; }
        public string type { get; set; }
        public string validation_requirement { get; set; }
        public string validation_type { get; set; }
    }
}
