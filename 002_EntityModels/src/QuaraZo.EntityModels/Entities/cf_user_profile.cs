/*
 * Maps a cf_user_profile row: one user's interface settings under the string key sid. Most
 * settings are plain strings that callers parse and format themselves; show_palette is an int and
 * show_split_report_notification a nullable bool.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_user_profile")]
    public partial class cf_user_profile : IAggregateRoot
    {
        /// <summary>
        /// A string key gets no generated value, so each new row must be given its sid before
        /// saving.
        /// </summary>
        [Key]
        public string sid { get; set; }
        public string inbox_settings_json { get; set; }
        public string manage_sortby { get; set; }
        public string mobile_inbox_settings { get; set; }
        public string mytask_groupby { get; set; }
        public string process_metrics_info { get; set; }
        public string approval_settings_json { get; set; }
        public string avatar { get; set; }
        public string dashboard_settings { get; set; }
        public string fav_list { get; set; }
        public string fav_view_list { get; set; }
        public string grid_column_widths { get; set; }
        public string hash_json { get; set; }
        public string home_page { get; set; }
        public int show_palette { get; set; }
        /// <summary>
        /// Null means no value is stored.
        /// </summary>
        public bool? show_split_report_notification { get; set; }
        public string task_shown_columns { get; set; }
        public string time_zone { get; set; }
        public string user_task_shown_columns { get; set; }
    }
}
