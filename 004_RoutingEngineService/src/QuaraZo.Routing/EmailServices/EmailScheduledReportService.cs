using System;
using System.Linq;
using System.Threading;
using FormsDataObjects.SaveToObnevio;
using FormsModel.SharedContracts;
using Newtonsoft.Json;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.Routing.SaveToObnevio;
using QuaraZo.SharedServices.QueryServices;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The trigger of one scheduled report: it works out from the schedule when the report runs next, records that in
    /// the schedule's email_report_timer, and at that time queues the run for <see cref="EmailScheduledReportGenerator"/>
    /// (mail and/or save to the repository) and sets itself for the run after.
    /// </summary>
    public class EmailScheduledReportService
    {
        /// <summary>The longest wait a timer takes (about 49 days); a later run is waited for in steps.</summary>
        private const long MaxTimerDueTime = 0xfffffffe;

        public ReportEmailParameters _EmailContentItem { get; private set; }
        public ReportSchedulingParameters _EmailSchedulingItem { get; private set; }
        public STLConf _SaveToObnevioParameters { get; private set; }
        public int _SubViewId { get; set; }
        public int _SchedulingId { get; private set; }

        /// <summary>The timer of the next run; null until <see cref="SetTrigger"/> and when no run is left.</summary>
        public Timer Timer { get; private set; }

        /// <summary>When the report runs next (UTC), or null.</summary>
        public DateTime? NextTriggerTime { get; private set; }

        private readonly IWebApiContext _WebApiContext;

        public EmailScheduledReportService(ReportEmailParameters emailContentItem, ReportSchedulingParameters emailSchedulingItem, STLConf saveToObnevioParameters,
            int subViewId, int schedulingId, IWebApiContext webApiContext)
        {
            _EmailContentItem = emailContentItem;
            _EmailSchedulingItem = emailSchedulingItem;
            _SaveToObnevioParameters = saveToObnevioParameters;
            _SubViewId = subViewId;
            _SchedulingId = schedulingId;
            _WebApiContext = webApiContext;
        }

        /// <summary>Sets the timer of the next run after now and records its time.</summary>
        public void SetTrigger()
        {
            try
            {
                SetTrigger(_WebApiContext.AppContext, null);
            }
            catch
            {
                // On failure no timer is left behind to fire for a trigger that was not fully set,
                // and the error still reaches the caller.
                Timer?.Dispose();
                Timer = null;
                throw;
            }
        }

        private void SetTrigger(IEntityContext appContext, DateTime? lastTriggerTime)
        {
            DateTime now = DateTime.UtcNow;
            // After a run, if the scheduled time is still ahead (the timer fired up to a second
            // early), the search starts from that time. Because the search only accepts times
            // strictly later, the same run is not queued twice.
            NextTriggerTime = GetNextTriggerTime(lastTriggerTime.HasValue && NextTriggerTime.HasValue && NextTriggerTime.Value > now ? NextTriggerTime.Value : now);
            Timer?.Dispose();
            Timer = null;
            if (NextTriggerTime.HasValue)
            {
                // The wait is clamped to the range 0 to 4294967294 ms. A run 60 days away first
                // waits about 49.7 days; Fire then finds the time not yet reached, queues nothing
                // and sets the timer again for the rest.
                long dueTime = Math.Min(MaxTimerDueTime, Math.Max(0L, (long)(NextTriggerTime.Value - now).TotalMilliseconds));
                // The timer fires once; each Fire sets the next timer.
                Timer = new Timer(Fire, null, dueTime, Timeout.Infinite);
            }
            // The time is recorded even when it is null, that is, when no run is left.
            email_report_timer.SetNextTriggerTime(appContext, _SchedulingId, NextTriggerTime, lastTriggerTime);
        }

        /// <summary>
        /// The first time after <paramref name="afterUtc"/> (UTC) that the schedule runs, or null when it has no run left:
        /// on the days the frequency gives, from the start date on and up to the end date, at the start date's time of day
        /// in the schedule's time zone.
        /// </summary>
        public DateTime? GetNextTriggerTime(DateTime afterUtc)
        {
            ReportSchedulingParameters schedule = _EmailSchedulingItem;
            // An empty time zone means UTC; an unknown id throws from FindSystemTimeZoneById.
            TimeZoneInfo timeZone = string.IsNullOrEmpty(schedule.TimeZone) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZone);
            DateTime after = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc), timeZone);
            // The start date is read as wall-clock time in the schedule's zone, whatever its Kind.
            DateTime start = DateTime.SpecifyKind(schedule.StartDate, DateTimeKind.Unspecified);
            DateTime day = start.Date > after.Date ? start.Date : after.Date;
            // A monthly schedule runs at least once in any 31 days; a weekly or daily one within a week.
            for (int i = 0; i <= 62; i++, day = day.AddDays(1))
            {
                if (schedule.EndDate.HasValue && day > schedule.EndDate.Value.Date)
                {
                    return null;
                }
                DateTime run = day.Add(start.TimeOfDay);
                // A run at exactly "after" is skipped, so the result is always later than the time
                // given.
                if (run <= after || !RunsOn(schedule, start, day))
                {
                    continue;
                }
                if (timeZone.IsInvalidTime(run))
                {
                    run = run.AddHours(1); // the clock skipped the hour (daylight saving time): the run is an hour later
                }
                return TimeZoneInfo.ConvertTimeToUtc(run, timeZone);
            }
            return null;
        }

        private static bool RunsOn(ReportSchedulingParameters schedule, DateTime start, DateTime day)
        {
            switch (schedule.Frequency)
            {
                case ReportSchedulingFrequency.Weekly:
                    // A weekly schedule with no days listed runs on the start date's weekday.
                    return schedule.DaysOfWeek != null && schedule.DaysOfWeek.Count > 0 ? schedule.DaysOfWeek.Contains(day.DayOfWeek) : day.DayOfWeek == start.DayOfWeek;
                case ReportSchedulingFrequency.Monthly:
                    int dayOfMonth = schedule.DayOfMonth > 0 ? schedule.DayOfMonth : start.Day;
                    // A day past the month's end falls on its last day. For example, day 31 gives
                    // February 28 in 2023 and April 30.
                    return day.Day == Math.Min(dayOfMonth, DateTime.DaysInMonth(day.Year, day.Month));
                default:
                    return true;
            }
        }

        /// <summary>At the time of a run: queues it and sets the timer of the next one (a wait longer than a timer's is taken in steps).</summary>
        private void Fire(object state)
        {
            using (LFFormsEntities entities = new LFFormsEntities())
            using (IRoutingHttpContext routingContext = new RoutingEngineAppContext(entities))
            {
                try
                {
                    DateTime? lastTriggerTime = null;
                    // The one-second slack lets a timer that fires slightly early still run the
                    // report. Otherwise, as at the end of a long wait taken in steps, the timer is
                    // only set again.
                    if (NextTriggerTime.HasValue && NextTriggerTime.Value <= DateTime.UtcNow.AddSeconds(1))
                    {
                        EmailScheduledReportGenerator.QueueScheduledEmailsToBeGenerated(CreateTaskParameters());
                        lastTriggerTime = DateTime.UtcNow;
                    }
                    SetTrigger(routingContext, lastTriggerTime);
                }
                catch (Exception ex)
                {
                    // The error is logged, not thrown on the timer's thread. If the next time
                    // could not be worked out, no timer is left set.
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
        }

        /// <summary>The run's parameters: copies of the mail and repository settings (the generator fills them in), and the export of the subview.</summary>
        private ScheduledEmailTaskParameters CreateTaskParameters()
        {
            // A serialize-and-deserialize copy, so that what the generator fills in never changes
            // the schedule's own settings for later runs.
            ReportEmailParameters email = JsonConvert.DeserializeObject<ReportEmailParameters>(JsonConvert.SerializeObject(_EmailContentItem));
            STLConf saveTo = _SaveToObnevioParameters == null ? null : JsonConvert.DeserializeObject<STLConf>(JsonConvert.SerializeObject(_SaveToObnevioParameters));
            return new ScheduledEmailTaskParameters
            {
                SendEmail = email.SendEmail,
                SaveToObnevio = saveTo != null,
                SaveToLFParameters = saveTo,
                emailParameters = email,
                exportParameters = new ReportingExportParameters
                {
                    SubViewId = _SubViewId,
                    Title = _EmailSchedulingItem.SchedulingName,
                    FileType = email.FileType,
                    TimeZone = string.IsNullOrEmpty(_EmailSchedulingItem.TimeZone) ? TimeZoneInfo.Utc.Id : _EmailSchedulingItem.TimeZone
                }
            };
        }
    }
}
