/*
 * Maps a cf_view_profile_by_bp row: a view with its name, Guid unique_id, optional external_url,
 * deleted and include-archived flags, its creator snapshot, and the cf_business_processes,
 * cf_view_security and report_subview rows tied to it.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_view_profile_by_bp")]
    public partial class cf_view_profile_by_bp : IAggregateRoot
    {
        /// <summary>
        /// Fills the three collections with empty sets so a new view can take related rows before
        /// it is saved.
        /// </summary>
        public cf_view_profile_by_bp()
        {
            this.cf_business_processes = new HashSet<cf_business_processes>();
            this.cf_view_security = new HashSet<cf_view_security>();
            this.report_subview = new HashSet<report_subview>();
        }

        [Key]
        public int view_id { get; set; }
        public virtual ICollection<cf_business_processes> cf_business_processes { get; set; }
        public virtual cf_user_snapshot cf_user_snapshot { get; set; }
        public virtual ICollection<cf_view_security> cf_view_security { get; set; }
        public bool is_deleted { get; set; }
        public virtual ICollection<report_subview> report_subview { get; set; }
        public Guid unique_id { get; set; }
        public string view_name { get; set; }
        public string external_url { get; set; }
        public bool include_archived_inst { get; set; }
    }
}
