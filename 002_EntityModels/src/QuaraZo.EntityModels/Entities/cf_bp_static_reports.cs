/*
 * Describes one saved report: its name, definition name, column definitions and chart settings,
 * type and status enums, and who created it and when. The processes it covers are listed through
 * static_report_process_mapping, and its security entries through static_report_security.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_static_reports")]
    public partial class cf_bp_static_reports : IAggregateRoot
    {
        /// <summary>
        /// Both sets start empty, so mappings and security entries can be added to a new report
        /// before it is saved.
        /// </summary>
        public cf_bp_static_reports()
        {
            this.static_report_process_mapping = new HashSet<static_report_process_mapping>();
            this.static_report_security = new HashSet<static_report_security>();
        }

        [Key]
        public int sr_id { get; set; }
        public string chart_config { get; set; }
        public string name { get; set; }
        public virtual ICollection<static_report_process_mapping> static_report_process_mapping { get; set; }
        public string created_by_sid { get; set; }
        public virtual ICollection<static_report_security> static_report_security { get; set; }
        public int? chart_type { get; set; }
        public string column_defs { get; set; }
        public string created_by { get; set; }
        public DateTime date_created { get; set; }
        public ReportType report_type { get; set; }
        public string sr_def_name { get; set; }
        public StaticReportStatus status { get; set; }
    }
}
