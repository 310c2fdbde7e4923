/*
 * Stores a report view, its subview and an email scheduling row, then registers a monthly email
 * trigger for that scheduling. It reads back the timer row the registration writes, removes the
 * trigger, and checks that the timer row is gone. The case is a schedule on day 31 that starts in
 * a month of only 28 days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FormsModel.SharedContracts;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The scheduled reports' trigger: when a schedule runs next, as the routing engine records it.</summary>
    public class ScheduledReportTriggerTests
    {
        [Fact]
        public void AMonthlyScheduleOnThe31stRunsOnTheLastDayOfShorterMonths()
        {
            // Starting on day 3 of a 28-day month with DayOfMonth 31, the next run falls on that
            // month's last day, day 28, at the start time's hour, 9.
            var schedule = new ReportSchedulingParameters
            {
                SchedulingName = "Month end",
                Frequency = ReportSchedulingFrequency.Monthly,
                DayOfMonth = 31,
                StartDate = new DateTime(2031, 2, 3, 9, 0, 0)
            };
            var email = new ReportEmailParameters { Subject = "Report", Body = "", SendEmail = true, ReportOption = new List<ReportEmailParameters.ReportOptions> { ReportEmailParameters.ReportOptions.ShowLink } };

            int schedulingId;
            // The view is committed first so its view_id exists for both the report-list row and
            // the subview.
            using (var context = new TestAppContext())
            {
                // A schedule of a subview of a report view (the model also ties subviews to the report list view
                // cf_v_reports_with_fav, which the database stand-in holds as a table: it gets the view's row too).
                var db = context.GetPersistenceContext();
                var view = db.cf_view_profile_by_bp.Add(new cf_view_profile_by_bp { view_name = "Monthly", unique_id = Guid.NewGuid() });
                context.Commit();
                db.cf_v_reports_with_fav.Add(new cf_v_reports_with_fav { view_id = view.view_id, view_name = view.view_name });
                var scheduling = db.report_email_scheduling.Add(new report_email_scheduling
                {
                    report_subview = new report_subview { view_id = view.view_id },
                    status = 1,
                    scheduling_name = schedule.SchedulingName
                });
                // Commit assigns the scheduling_id that the trigger is registered under.
                context.Commit();
                schedulingId = scheduling.scheduling_id;
            }

            // Registering writes one email_report_timer row for schedulingId, which a new context
            // reads below.
            EmailScheduledReportTrigger.RegisterScheduledEmailTrigger(schedule, email, null, 7, schedulingId);
            using (var context = new TestAppContext())
            {
                var timer = context.GetPersistenceContext().email_report_timer.Single(t => t.scheduling_id == schedulingId);
                Assert.Equal(new DateTime(2031, 2, 28, 9, 0, 0), timer.next_trigger_time);
            }

            // Removing the trigger deletes that timer row, so none is left for the id.
            EmailScheduledReportTrigger.RemoveScheduledEmailTrigger(schedulingId);
            using (var context = new TestAppContext())
            {
                Assert.False(context.GetPersistenceContext().email_report_timer.Any(t => t.scheduling_id == schedulingId));
            }
        }
    }
}
