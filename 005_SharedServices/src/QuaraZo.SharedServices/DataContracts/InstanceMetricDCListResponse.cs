/*
 * Wraps one report page for the Web API. It combines the columns, the rows and their total count
 * with two rights, one on the process and one on the report.
 */
using QuaraZo.CommonUtils;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>A page of a report (custom report or instance monitor): its columns, rows and the user's rights on it.</summary>
    [DataContract(Name = "instancemetricResponse", Namespace = "")]
    public class InstanceMetricDCListResponse
    {
        [DataMember(Name = "reportName")]
        public string ReportName { get; set; }

        [DataMember(Name = "pageTitle")]
        public string PageTitle { get; set; }

        [DataMember(Name = "metricColumns")]
        public MetricColumnDCList MetricColumns { get; set; }

        /// <summary>
        /// Each row's RowData is read against MetricColumns by position.
        /// </summary>
        [DataMember(Name = "instanceMetrics")]
        public InstanceMetricDCList InstanceMetricDCList { get; set; }

        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "isAdmin")]
        public bool IsAdmin { get; set; }

        [DataMember(Name = "canDeleteInstances")]
        public bool CanDeleteInstances { get; set; }

        /// <summary>
        /// A FormsBusinessProcessRole value, which is a different type from ReportAccessType's
        /// AccessType, so the two rights cannot be compared directly.
        /// </summary>
        [DataMember(Name = "accessType")]
        public FormsBusinessProcessRole AccessType { get; set; }

        [DataMember(Name = "reportAccessType")]
        public AccessType ReportAccessType { get; set; }
    }
}
