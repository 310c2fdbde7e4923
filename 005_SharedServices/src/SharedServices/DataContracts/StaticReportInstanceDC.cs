using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace SharedServices.DataContracts
{
    /// <summary>
    /// A snapshot of a report (a static report, cf_bp_static_reports): the rows of the report <see cref="view_id"/> (its part
    /// <see cref="sub_view_id"/>) as they were when it was taken, under their columns. Posted, it asks for a new snapshot of
    /// that report (named <see cref="name"/>, else after the report); read, it carries a page of its rows.
    /// </summary>
    [DataContract(Name = "staticReport", Namespace = "")]
    public class StaticReportInstanceDC
    {
        [DataMember(Name = "sr_id")]
        public int sr_id { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }

        [DataMember(Name = "view_id")]
        public int view_id { get; set; }

        [DataMember(Name = "sub_view_id")]
        public int sub_view_id { get; set; }

        [DataMember(Name = "sr_def_name")]
        public string sr_def_name { get; set; }

        [DataMember(Name = "created_by")]
        public string created_by { get; set; }

        [DataMember(Name = "date_created")]
        public DateTime date_created { get; set; }

        [DataMember(Name = "status")]
        public StaticReportStatus status { get; set; }

        [DataMember(Name = "report_type")]
        public ReportType report_type { get; set; }

        [DataMember(Name = "chart_type")]
        public int? chart_type { get; set; }

        [DataMember(Name = "chart_config")]
        public string chart_config { get; set; }

        [DataMember(Name = "isFavorite")]
        public bool isFavorite { get; set; }

        [DataMember(Name = "processes")]
        public List<string> processes { get; set; }

        [DataMember(Name = "columns")]
        public MetricColumnDCList columns { get; set; }

        [DataMember(Name = "rows")]
        public List<StaticReportRowDC> rows { get; set; }

        [DataMember(Name = "totalCount")]
        public int totalCount { get; set; }
    }

    /// <summary>A row of a snapshot: the instance's id and its values, in the order of the snapshot's columns.</summary>
    [DataContract(Name = "row", Namespace = "")]
    public class StaticReportRowDC
    {
        [DataMember(Name = "id")]
        public string id { get; set; }

        [DataMember(Name = "data")]
        public List<object> data { get; set; }
    }

    /// <summary>A page of the snapshots the user may see, with how many the filter keeps.</summary>
    [DataContract(Name = "staticReportResponse", Namespace = "")]
    public class StaticReportInstanceDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "staticReports")]
        public List<StaticReportInstanceDC> StaticReportInstanceDCList { get; set; }
    }
}
