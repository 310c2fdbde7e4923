using System;

namespace QuaraZo.SharedServices.QueryServices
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
        PREDICTED_COMPLETION,
        /// <summary>The page's risk graph of the likely overdue tasks.</summary>
        RiskGraph
    }

    /// <summary>Which items (instances, tasks) a dashboard metric counts.</summary>
    public enum MetricStatus
    {
        ALL,
        /// <summary>The completed items only.</summary>
        Completed,
        /// <summary>Every item, as the process administrators see them (the flattened view).</summary>
        Flattened
    }

    /// <summary>Which graph the performance dashboard shows the items' lengths in.</summary>
    public enum DistributionType
    {
        CompletionTimeGraph
    }

    /// <summary>Which tab of the combined dashboard the page opens.</summary>
    public enum CombinedDashboardType
    {
        AgingReport
    }

    /// <summary>Whether the performance summary's trend counts instances or tasks.</summary>
    public enum SummaryType
    {
        InstanceLevel,
        TaskLevel
    }

    /// <summary>
    /// The filter of the performance and operational dashboards as the page sends it (JSON): the dates the instances
    /// and tasks started and ended between (in UTC once parsed), the named date range, the stages, whether weekends count
    /// and how lengths are shown.
    /// </summary>
    public class PerformanceDashboardFilter : DateFilter
    {
        public PerformanceDashboardFilter()
        {
        }

        /// <summary>The filter the caching service computes a dashboard for: a named date range in the server's time zone, as an administrator or not, over one tenant or all.</summary>
        public PerformanceDashboardFilter(string timeZone, string dateRange, bool isAdmin, bool showTenant)
        {
            TimeZone = timeZone;
            DateRangeStr = dateRange;
            IsAdmin = isAdmin;
            ShowTenant = showTenant;
        }

        /// <summary>The time zone (id) that <see cref="DateFilter.DateRangeStr"/> is counted in; the user's when not set.</summary>
        public string TimeZone { get; set; }
        public bool? IsAdmin { get; set; }
        public bool? ShowTenant { get; set; }
        /// <summary>Whether the summary's trend follows the instances or the tasks.</summary>
        public SummaryType? SummaryType { get; set; }
        public DateTime? StartDateFrom { get; set; }
        public DateTime? StartDateTo { get; set; }
        public DateTime? EndDateFrom { get; set; }
        public DateTime? EndDateTo { get; set; }
        public string Stages { get; set; }
        public bool? IncludeWeekends { get; set; }
        public LengthMetric? StageLength { get; set; }
        public LengthMetric? TaskLength { get; set; }
        public LikelyOverdueType? likelyOverdueType { get; set; }
        /// <summary>Which items the metrics count (all when not set; the completed ones only).</summary>
        public MetricStatus? ItemStatus { get; set; }
        public DistributionType? distributionType { get; set; }
        public CombinedDashboardType? newTabId { get; set; }
        /// <summary>When the process's first instance started (the page's earliest date to pick).</summary>
        public DateTime? FirstInstanceStart { get; set; }
    }
}
