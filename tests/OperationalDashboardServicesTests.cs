/*
 * Checks the operational dashboard service for a business process. Three in-progress tasks on one
 * review step are due yesterday, in five hours and in thirty days. They must count as one overdue,
 * one due within 24 hours and one on time, with one overdue for their team. A second call with
 * weekends excluded checks task running totals and instance counts. A user never granted the
 * dashboard gets N_AccessDashboardDenied.
 */
using System;
using System.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>The operational dashboard over the stand-in database: the tasks per step and per team, and who may see it.</summary>
    public class OperationalDashboardServicesTests : DashboardTestBase
    {
        [Fact]
        public void CountsTheRunningTasksPerStepAndTeamForAViewerOfTheDashboard()
        {
            var viewer = Viewer("viewer");
            var team = Team("crew");
            var db = app.GetPersistenceContext();
            var assigned = DateTime.UtcNow.AddDays(-10);
            // Each task gets its own worker instance started three days ago and is in progress on
            // the review step, with the shared assign date ten days back.
            void Task(string name, DateTime? due)
            {
                var worker = Instance(name, DateTime.UtcNow.AddDays(-3), viewer);
                db.cf_bp_worker_instnc_to_resume.Add(new cf_bp_worker_instnc_to_resume
                {
                    resume_id = name + tag, cf_bp_worker_instances = worker, step_id = review.step_id, step_name = review.name, team = team,
                    status = WorkerInstanceToResumeStatus.IN_PROGRESS, date_created = DateTime.UtcNow.AddDays(-3), due_date = due,
                    assign_date = assigned
                });
                db.SaveChanges();
            }
            Task("late", DateTime.UtcNow.AddDays(-1));
            Task("soon", DateTime.UtcNow.AddHours(5));
            Task("later", DateTime.UtcNow.AddDays(30));
            // The viewer is granted the dashboard through a dashboard_security row with the
            // viewer's user id and type 0; the second test's user has no such row.
            db.dashboard_security.Add(new dashboard_security { dash_id = dash.id, user_group_id = viewer.user_id, type = 0 });
            db.SaveChanges();

            // The second argument names the parts to fill in: here the name, the per-step list,
            // the team totals and the dashboard id.
            var result = new OperationalDashboardServices(SignIn(viewer), "all", "{}").Get(bp.bp_id, "name,operationalDashboards,teamTotals,dashboardId", "overdue", "overdue", -1);

            Assert.Equal("dash" + tag, result.Name);
            Assert.Equal(dash.id, result.DashboardId);
            var step = result.OperationalDashboardDCList.Single();
            Assert.Equal(review.step_id, step.StepId);
            Assert.Equal("review", step.TaskName);
            Assert.Equal("Approval", step.Stage);
            Assert.Equal(3, step.Total);
            Assert.Equal(1, step.Overdue);
            Assert.Equal(1, step.DueWithin24Hours);
            Assert.Equal(1, step.OnTime);
            var crew = result.TeamTotalDCList.Single();
            Assert.Equal("crew" + tag, crew.Name);
            Assert.Equal(1, crew.Overdue);

            // Weekends left out: the task lengths through the database's function dbo.DiffSecondsSkipExcluded; the instance counts.
            var weekdays = new OperationalDashboardServices(SignIn(viewer), "all", "{\"includeWeekends\":false}").Get(bp.bp_id, "taskRunningTotals,instanceSummary,totalInProgress,totalSuspended", "overdue", "overdue", -1);
            var running = weekdays.taskRunningDCList.Single();
            Assert.Equal(3, running.TotalCount);
            // Expected cycle time in minutes is three tasks times the weekday seconds from the
            // assign date to now, divided by 60. For example, ten days with two weekend days leave
            // eight, so 8 × 86,400 × 3 / 60 = 34,560.
            long weekdayMinutes = 3 * CustomDbFunctions.DiffSecondsSkipExcluded(assigned, DateTime.UtcNow).Value / 60;
            // The range allows two minutes less because the service takes its own current time
            // slightly before this line does.
            Assert.InRange(running.CycleTime.Value, weekdayMinutes - 2, weekdayMinutes);
            Assert.Equal(3, weekdays.TotalInProgress);
            Assert.Equal(3, weekdays.TotalSuspended);
            Assert.Equal(3, weekdays.instanceDurationSummary.Total);
        }

        [Fact]
        public void AUserWhoMayNotViewTheDashboardIsRefused()
        {
            var outsider = Viewer("outsider");
            var refused = Assert.Throws<LFFormsException>(() => new OperationalDashboardServices(SignIn(outsider), "all", "{}").Get(bp.bp_id, "name", "all", "all", -1));
            Assert.Equal(FormsErrorCode.N_AccessDashboardDenied, refused.GetErrorCode());
        }
    }
}
