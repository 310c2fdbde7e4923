/*
 * Describes one variable of a process: its name, type, member and x paths, attachment retention
 * settings and nullable soft-delete value. Submitted values point back through cf_bp_data, and
 * related rows through cf_fields and attributes_grouping_map. cf_bp_collection_attributes and
 * cf_bp_dataset_collections derive from it and add collection links.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_dataset")]
    public partial class cf_bp_dataset : IAggregateRoot
    {
        /// <summary>
        /// All three collections start empty, so a new attribute can gather related rows before it
        /// is saved.
        /// </summary>
        public cf_bp_dataset()
        {
            this.attributes_grouping_map = new HashSet<attributes_grouping_map>();
            this.cf_bp_data = new HashSet<cf_bp_data>();
            this.cf_fields = new HashSet<cf_fields>();
        }

        [Key]
        public int attribute_id { get; set; }
        public int? attachment_retention_days { get; set; }
        public bool attachment_retention_enabled { get; set; }
        public string attribute_name { get; set; }
        public string attribute_type { get; set; }
        public virtual ICollection<attributes_grouping_map> attributes_grouping_map { get; set; }
        public virtual ICollection<cf_bp_data> cf_bp_data { get; set; }
        public virtual ICollection<cf_fields> cf_fields { get; set; }
        public int? is_deleted { get; set; }
        public short? is_user_in_summary { get; set; }
        public virtual member member { get; set; }
        public int member_id { get; set; }
        public string member_path { get; set; }
        public int process_id { get; set; }
        public string x_path { get; set; }
    }
}
