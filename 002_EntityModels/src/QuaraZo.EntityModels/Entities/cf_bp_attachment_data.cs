/*
 * Stores one attachment: its bytes, file name, length as text, optional unique id, storage type
 * and volume, and soft-delete state. It links many-to-many with cf_bp_data through the matching
 * collection on each side.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_attachment_data")]
    public partial class cf_bp_attachment_data : IAggregateRoot
    {
        public cf_bp_attachment_data()
        {
            // Starts empty, so linked cf_bp_data rows can be added to a new attachment without a
            // null check.
            this.cf_bp_data = new HashSet<cf_bp_data>();
        }

        [Key]
        public int attachment_id { get; set; }
        public byte[] attachment { get; set; }
        public virtual ICollection<cf_bp_data> cf_bp_data { get; set; }
        public int? deleted_on { get; set; }
        public string file_name { get; set; }
        public Guid? file_unique_id { get; set; }
        public bool is_deleted { get; set; }
        public string length { get; set; }
        public byte storage_type { get; set; }
        public int volume_id { get; set; }
    }
}
