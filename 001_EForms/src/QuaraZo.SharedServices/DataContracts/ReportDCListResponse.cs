using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "reportResponse", Namespace = "")]
    public class ReportDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "reports")]
        public ReportDCList ReportDCList { get; set; }

        /// <summary>Whether the user is told that the reports are split by process (the user's or a group's setting).</summary>
        [DataMember(Name = "splitReportNotification")]
        public bool? SplitReportNotification { get; set; }
    }
}
