/*
 * Maps a cf_v_reports_with_fav row: a report view with its name, type, chart type, hasSchedule
 * string, last update time, creator snapshot and an is_favorite flag, plus its business processes
 * and subviews.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_reports_with_fav")]
    public partial class cf_v_reports_with_fav : IAggregateRoot
    {
        /// <summary>
        /// Fills both collections with empty sets so a new object can take processes and subviews
        /// at once.
        /// </summary>
        public cf_v_reports_with_fav()
        {
            this.business_processes = new HashSet<cf_business_processes>();
            this.subviews = new HashSet<report_subview>();
        }

        [Key]
        public int view_id { get; set; }
        public virtual ICollection<cf_business_processes> business_processes { get; set; }
        public int chartType { get; set; }
        public virtual cf_user_snapshot created_by { get; set; }
        public string hasSchedule { get; set; }
        public bool is_favorite { get; set; }
        public DateTime? last_updated { get; set; }
        public virtual ICollection<report_subview> subviews { get; set; }
        public ReportType type { get; set; }
        public string view_name { get; set; }
    }
}
