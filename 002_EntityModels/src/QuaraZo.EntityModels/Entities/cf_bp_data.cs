/*
 * Holds one submitted value: the string value of attribute attribute_id in submission
 * submission_id, with its member path and repeat_id. It navigates to its cf_bp_dataset attribute,
 * its cf_submissions row, and the attachments it shares with cf_bp_attachment_data.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_data")]
    public partial class cf_bp_data : IAggregateRoot
    {
        public cf_bp_data()
        {
            this.cf_bp_attachment_data = new HashSet<cf_bp_attachment_data>();
        }

        [Key]
        public int bp_data_id { get; set; }
        public int attribute_id { get; set; }
        public virtual ICollection<cf_bp_attachment_data> cf_bp_attachment_data { get; set; }
        public virtual cf_bp_dataset cf_bp_dataset { get; set; }
        public virtual cf_submissions cf_submissions { get; set; }
        public string member_path { get; set; }
        public int submission_id { get; set; }
        public string value { get; set; }
        public int repeat_id { get; set; }
    }
}
