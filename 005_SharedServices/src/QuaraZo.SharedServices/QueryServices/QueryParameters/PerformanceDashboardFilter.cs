using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    /// <summary>How the dashboards show a length of time (stage and task lengths).</summary>
    public enum LengthMetric
    {
        HOURS,
        DAYS
    }

    /// <summary>What makes a task likely overdue on the dashboards: the time used since its creation, or its predicted completion.</summary>
    public enum LikelyOverdueType
    {
        CREATION_DATE,
        PREDICTED_COMPLETION
    }

    /// <summary>Which items (instances, tasks) a dashboard metric counts.</summary>
    public enum MetricStatus
    {
        ALL
    }

    /// <summary>
    /// The filter of the performance and operational dashboards as the page sends it (JSON): the dates the instances
    /// and tasks started and ended between (in UTC once parsed), the named date range, the stages, whether weekends count
    /// and how lengths are shown.
    /// </summary>
    public class PerformanceDashboardFilter
    {
        public DateTime? StartDateFrom { get; set; }
        public DateTime? StartDateTo { get; set; }
        public DateTime? EndDateFrom { get; set; }
        public DateTime? EndDateTo { get; set; }
        public string DateRangeStr { get; set; }
        public string Stages { get; set; }
        public bool? IncludeWeekends { get; set; }
        public LengthMetric? StageLength { get; set; }
        public LengthMetric? TaskLength { get; set; }
        public LikelyOverdueType? likelyOverdueType { get; set; }
    }
}
