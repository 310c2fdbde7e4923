using System;
using System.Collections.Generic;

namespace FormsModel.SharedContracts
{
    /// <summary>How often a scheduled report runs.</summary>
    public enum ReportSchedulingFrequency
    {
        Daily,
        Weekly,
        Monthly
    }

    /// <summary>
    /// When a scheduled report runs (report_email_scheduling.scheduling_definition_json): from <see cref="StartDate"/>
    /// (date and time of day in <see cref="TimeZone"/>) daily, on the given days of the week, or monthly on a day of the
    /// month (the month's last day in shorter months), until <see cref="EndDate"/> when there is one; and who may see it.
    /// </summary>
    public class ReportSchedulingParameters
    {
        public string SchedulingName { get; set; }

        public List<AuthorizedViewer> Viewers { get; set; } = new List<AuthorizedViewer>();

        public ReportSchedulingFrequency Frequency { get; set; }

        /// <summary>The first run: its date and its time of day, the time of every run (local to <see cref="TimeZone"/>).</summary>
        public DateTime StartDate { get; set; }

        /// <summary>The last day a run may fall on (local), or null.</summary>
        public DateTime? EndDate { get; set; }

        /// <summary>The time zone (Windows or IANA id) the dates are in; UTC when empty.</summary>
        public string TimeZone { get; set; }

        /// <summary>The days of a weekly schedule (the start date's day when none).</summary>
        public List<DayOfWeek> DaysOfWeek { get; set; } = new List<DayOfWeek>();

        /// <summary>The day of a monthly schedule (the start date's day when 0).</summary>
        public int DayOfMonth { get; set; }

        /// <summary>These parameters with the viewers replaced, when <paramref name="viewers"/> is given.</summary>
        public ReportSchedulingParameters UpdateViewers(List<AuthorizedViewer> viewers)
        {
            if (viewers != null)
            {
                Viewers = viewers;
            }
            return this;
        }
    }
}
