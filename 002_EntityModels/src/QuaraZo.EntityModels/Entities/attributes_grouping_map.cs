/*
 * Places one process variable, by attribute_id, in a group, as one row of attributes_grouping_map.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("attributes_grouping_map")]
    public partial class attributes_grouping_map : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public virtual attributes_grouping_key attributes_grouping_key { get; set; }
        /// <summary>
        /// The group is named by its GUID rather than by the int id of its row in
        /// attributes_grouping_key.
        /// </summary>
        public Guid attributes_grouping_key_guid { get; set; }
        public int attribute_id { get; set; }
    }
}
