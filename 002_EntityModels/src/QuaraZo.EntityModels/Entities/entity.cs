/*
 * Maps an entity row: a named type in a @namespace, with a deleted flag, an entity_type, a tenant,
 * a top-level cf_bp_processes link, its members and the members that refer to it.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("entity")]
    public partial class entity : IAggregateRoot
    {
        public entity()
        {
            this.members = new HashSet<member>();
        }

        [Key]
        public int id { get; set; }
        /// <summary>
        /// The @ lets the C# keyword namespace serve as the property and column name.
        /// </summary>
        public string @namespace { get; set; }
        public bool is_deleted { get; set; }
        public virtual ICollection<member> members { get; set; }
        /// <summary>The variables of this entity's type (member.entity_associated): a group's variable, an address variable ...</summary>
        public virtual ICollection<member> references { get; set; } = new HashSet<member>();
        public string name { get; set; }
        public virtual cf_tenants tenant { get; set; }
        public virtual cf_bp_processes top_level_process { get; set; }
        public entity_type type { get; set; }
    }
}
