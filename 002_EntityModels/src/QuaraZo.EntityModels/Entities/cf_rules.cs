/*
 * Holds one rule of a form: its operator, action, answer, criteria expression, field and target,
 * with criteria and targets as child collections.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_rules")]
    public partial class cf_rules : IAggregateRoot
    {
        public cf_rules()
        {
            // Starts both child collections empty for a new rule.
            this.cf_rule_criterion = new HashSet<cf_rule_criterion>();
            this.cf_rule_target = new HashSet<cf_rule_target>();
        }

        [Key]
        public int rule_id { get; set; }
        /// <summary>
        /// The @ only escapes the keyword; the property's name is operator, separate from op.
        /// </summary>
        public string @operator { get; set; }
        public string action { get; set; }
        public string answer { get; set; }
        public string bool1 { get; set; }
        public int category { get; set; }
        public virtual ICollection<cf_rule_criterion> cf_rule_criterion { get; set; }
        public virtual ICollection<cf_rule_target> cf_rule_target { get; set; }
        public string criteria_expression { get; set; }
        /// <summary>
        /// field_id and target are nullable, so a rule need not name either.
        /// </summary>
        public int? field_id { get; set; }
        public int form_id { get; set; }
        public bool is_disabled { get; set; }
        public int num { get; set; }
        public string op { get; set; }
        public int position { get; set; }
        public int? target { get; set; }
        public virtual cf_forms cf_forms { get; set; }
    }
}
