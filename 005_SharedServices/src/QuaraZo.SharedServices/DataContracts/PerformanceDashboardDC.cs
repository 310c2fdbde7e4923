using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The performance dashboard of a business process over its ended instances and tasks: each part is filled when the
    /// caller's field list names it.
    /// </summary>
    [DataContract(Name = "performancedashboard", Namespace = "")]
    public class PerformanceDashboardDC : BaseModel
    {
        [DataMember(Name = "dashboardName")]
        public string DashboardName { get; set; }

        [DataMember(Name = "dashboardId")]
        public int? DashboardId { get; set; }

        [DataMember(Name = "lastUpdated")]
        public DateTime? LastUpdated { get; set; }

        [DataMember(Name = "instanceSummary")]
        public PerformanceSummaryDC InstanceSummary { get; set; }

        [DataMember(Name = "taskSummary")]
        public PerformanceSummaryDC TaskSummary { get; set; }

        /// <summary>Per day the items ended on, how many ended and their average cycle time.</summary>
        [DataMember(Name = "trendMetrics")]
        public TrendMetricDCList TrendMetrics { get; set; }

        /// <summary>Per stage (milestone) of the process, how many instances went through it and how long they spent in it.</summary>
        [DataMember(Name = "stageMetrics")]
        public StageMetricDCList StageMetrics { get; set; }
    }

    /// <summary>The tasks' part of the performance dashboard: the steps whose tasks were most often late, and those that took longest.</summary>
    [DataContract(Name = "taskperformance", Namespace = "")]
    public class TaskPerformanceDC : PerformanceDashboardDC
    {
        [DataMember(Name = "taskDueDateMetrics")]
        public TaskMetricDCList TaskDueDateMetrics { get; set; }

        [DataMember(Name = "taskLengthMetrics")]
        public TaskMetricDCList TaskLengthMetrics { get; set; }
    }

    /// <summary>How the ended instances (or tasks) ended, and their average cycle time in minutes (of the completed ones).</summary>
    [DataContract(Name = "performancesummary", Namespace = "")]
    public class PerformanceSummaryDC : BaseModel
    {
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "completedCount")]
        public int CompletedCount { get; set; }

        [DataMember(Name = "canceledCount")]
        public int CanceledCount { get; set; }

        [DataMember(Name = "terminatedCount")]
        public int TerminatedCount { get; set; }

        [DataMember(Name = "skippedCount")]
        public int? SkippedCount { get; set; }

        [DataMember(Name = "totalOnTime")]
        public int? TotalOnTime { get; set; }

        [DataMember(Name = "totalOverdue")]
        public int? TotalOverdue { get; set; }

        [DataMember(Name = "cycleTime")]
        public double? CycleTime { get; set; }
    }

    [DataContract(Name = "trendmetric", Namespace = "")]
    public class TrendMetricDC : BaseModel
    {
        [DataMember(Name = "date")]
        public DateTime Date { get; set; }

        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "cycleTime")]
        public double? CycleTime { get; set; }
    }

    [CollectionDataContract(Name = "trendmetrics", Namespace = "", ItemName = "trendmetric")]
    public class TrendMetricDCList : BaseModelList<TrendMetricDC>
    {
    }

    [DataContract(Name = "stagemetric", Namespace = "")]
    public class StageMetricDC : BaseModel
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "stageId")]
        public int StageId { get; set; }

        [DataMember(Name = "canvasOrder")]
        public int CanvasOrder { get; set; }

        /// <summary>How many of the instances went through the stage.</summary>
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        /// <summary>The average time (minutes) an instance spent in the stage.</summary>
        [DataMember(Name = "cycleTime")]
        public double? CycleTime { get; set; }

        /// <summary>How many times each step of the stage ran.</summary>
        [DataMember(Name = "stepsOccurrenceSummary")]
        public TaskMetricDCList StepsOccurrenceSummary { get; set; }
    }

    [CollectionDataContract(Name = "stagemetrics", Namespace = "", ItemName = "stagemetric")]
    public class StageMetricDCList : BaseModelList<StageMetricDC>
    {
    }

    /// <summary>The ended tasks (or runs) of one step: how many, how many on time and late, their average length in minutes.</summary>
    [DataContract(Name = "taskmetric", Namespace = "")]
    public class TaskMetricDC : BaseModel
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "stepId")]
        public int StepId { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "totalOnTime")]
        public int? TotalOnTime { get; set; }

        [DataMember(Name = "totalOverdue")]
        public int? TotalOverdue { get; set; }

        [DataMember(Name = "cycleTime")]
        public double? CycleTime { get; set; }
    }

    [CollectionDataContract(Name = "taskmetrics", Namespace = "", ItemName = "taskmetric")]
    public class TaskMetricDCList : BaseModelList<TaskMetricDC>
    {
    }
}
