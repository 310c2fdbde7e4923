/*
 * Entity for the member table: a named member of a parent entity, with a display name, a type id,
 * an optional multiplicity and an optional associated entity. It also has a soft-delete flag and a
 * nullable Guid, and the constructor starts cf_bp_dataset empty.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("member")]
    public partial class member : IAggregateRoot
    {
        public member()
        {
            this.cf_bp_dataset = new HashSet<cf_bp_dataset>();
        }

        [Key]
        public int id { get; set; }
        public virtual ICollection<cf_bp_dataset> cf_bp_dataset { get; set; }
        public string display_name { get; set; }
        public virtual entity entity_associated { get; set; }
        /// <summary>
        /// This is nullable, so a member may have no associated entity, whereas parent_entity_id is
        /// required.
        /// </summary>
        public int? entity_associated_id { get; set; }
        public int member_type_id { get; set; }
        public int? multiplicity { get; set; }
        public string name { get; set; }
        public virtual entity parent_entity { get; set; }
        public int parent_entity_id { get; set; }
        public Guid? unique_id { get; set; }
        public bool is_deleted { get; set; }
    }
}
