/*
 * Defines a report's row and column contracts and their list wrappers, which
 * InstanceMetricDCListResponse pairs so that each row's RowData can be read against the columns.
 * All members are plain settable properties. Nothing here fills or checks them, so whoever fills a
 * page must keep the row values and the columns in step.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>A row of a report: an instance with the values of the columns shown (RowData, in the columns' order).</summary>
    [DataContract(Name = "instancemetric", Namespace = "")]
    public class InstanceMetricDC : BaseModel
    {
        [DataMember(Name = "instanceId")]
        public int InstanceID { get; set; }

        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        /// <summary>
        /// Kept as a string, so the serializer writes it exactly as given and whoever fills it
        /// chooses the date format.
        /// </summary>
        [DataMember(Name = "instanceStartDate")]
        public string InstanceStartDate { get; set; }

        [DataMember(Name = "processName")]
        public string ProcessName { get; set; }

        [DataMember(Name = "bpId")]
        public int BpId { get; set; }

        [DataMember(Name = "status")]
        public int Status { get; set; }

        [DataMember(Name = "hasError")]
        public bool hasError { get; set; }

        [DataMember(Name = "isArchived")]
        public bool IsArchived { get; set; }

        /// <summary>
        /// Each of the five suspended lists holds integers for one kind of element: service task,
        /// signal event, error event, gateway or subprocess. SuspendedTasksCount is a separate
        /// field set by the filler and is not computed from these lists.
        /// </summary>
        [DataMember(Name = "suspendedServiceTasks")]
        public List<int> SuspendedServiceTasks { get; set; }

        [DataMember(Name = "suspendedSignalEvents")]
        public List<int> SuspendedSignalEvents { get; set; }

        [DataMember(Name = "suspendedErrorEvents")]
        public List<int> SuspendedErrorEvents { get; set; }

        [DataMember(Name = "suspendedGateway")]
        public List<int> SuspendedGateway { get; set; }

        [DataMember(Name = "suspendedSubProcesses")]
        public List<int> SuspendedSubProcesses { get; set; }

        [DataMember(Name = "suspendedTasksCount")]
        public int SuspendedTasksCount { get; set; }

        [DataMember(Name = "maxStepSize")]
        public int MaxStepSize { get; set; }

        [DataMember(Name = "maxVarElementSize")]
        public Dictionary<string, int> MaxVarElementSize { get; set; }

        /// <summary>
        /// Items are typed object, so each value serializes by its runtime type. An entry's index
        /// picks its column in the response's MetricColumns, so adding or removing a column means
        /// changing every row the same way.
        /// </summary>
        [DataMember(Name = "rowData")]
        public List<object> RowData { get; set; }
    }

    /// <summary>
    /// Declares the rows list, serialized as instancemetrics with instancemetric items.
    /// </summary>
    [CollectionDataContract(Name = "instancemetrics", Namespace = "", ItemName = "instancemetric")]
    public class InstanceMetricDCList : BaseModelList<InstanceMetricDC>
    {
    }

    /// <summary>A column of a report: its id (a regular column's name or a variable group's id), heading and value type.</summary>
    [DataContract(Name = "metriccolumn", Namespace = "")]
    public class MetricColumnDC : BaseModel
    {
        /// <summary>
        /// A string rather than an int, so it can carry either kind of id the summary names.
        /// </summary>
        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "dataType")]
        public string DataType { get; set; }

        [DataMember(Name = "attributeType")]
        public string AttributeType { get; set; }

        [DataMember(Name = "primitiveType")]
        public string PrimitiveType { get; set; }

        [DataMember(Name = "collectionName")]
        public string CollectionName { get; set; }

        /// <summary>
        /// Nullable, so a column can have no parent set.
        /// </summary>
        [DataMember(Name = "parentId")]
        public int? ParentId { get; set; }
    }

    /// <summary>
    /// Declares the columns list, serialized as metriccolumns with metriccolumn items.
    /// </summary>
    [CollectionDataContract(Name = "metriccolumns", Namespace = "", ItemName = "metriccolumn")]
    public class MetricColumnDCList : BaseModelList<MetricColumnDC>
    {
    }
}
