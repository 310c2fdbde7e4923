using System.ComponentModel;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The named date ranges of the performance dashboards' filter (PerformanceDashboardFilter.DateRangeStr holds the
    /// description): the instances and tasks of today, this week or month, the last 7 or 30 days, or two periods compared.
    /// </summary>
    public enum DateRangeType
    {
        [Description("today")]
        Today,
        [Description("week")]
        Week,
        [Description("month")]
        Month,
        [Description("last7days")]
        Last7Days,
        [Description("last30days")]
        Last30Days,
        [Description("periodcomparison")]
        PeriodComparison
    }
}
