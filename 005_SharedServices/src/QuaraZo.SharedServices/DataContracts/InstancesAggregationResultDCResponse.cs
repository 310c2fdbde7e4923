using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>A group of a summary report: the values of its grouping columns, then its summaries (RowData, in the columns' order), and how many instances it holds.</summary>
    [DataContract(Name = "instancesAggregationResult", Namespace = "")]
    public class InstancesAggregationResultDC : BaseModel
    {
        [DataMember(Name = "rowData")]
        public List<object> RowData { get; set; }

        [DataMember(Name = "instanceCount")]
        public int InstanceCount { get; set; }
    }

    [CollectionDataContract(Name = "instancesAggregationResults", Namespace = "", ItemName = "instancesAggregationResult")]
    public class InstancesAggregationResultDCList : BaseModelList<InstancesAggregationResultDC>
    {
    }

    /// <summary>A page of a custom report's summary (or its chart's data): the grouping and summary columns, the groups and their count.</summary>
    [DataContract(Name = "instancesAggregationResultResponse", Namespace = "")]
    public class InstancesAggregationResultDCResponse
    {
        [DataMember(Name = "reportName")]
        public string ReportName { get; set; }

        [DataMember(Name = "columns")]
        public MetricColumnDCList Columns { get; set; }

        [DataMember(Name = "results")]
        public InstancesAggregationResultDCList Results { get; set; }

        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "reportAccessType")]
        public AccessType ReportAccessType { get; set; }
    }
}
