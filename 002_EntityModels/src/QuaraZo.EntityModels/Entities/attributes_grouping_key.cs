/*
 * A named group of process variables, one row of attributes_grouping_key; the rows of
 * attributes_grouping_map place variables in it by its GUID.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("attributes_grouping_key")]
    public partial class attributes_grouping_key : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int? subview_id { get; set; }
        /// <summary>
        /// The group's id as map rows refer to it, apart from the int row key.
        /// </summary>
        public Guid attributes_grouping_key_guid { get; set; }
        public string attributes_grouping_name { get; set; }
    }
}
