/*
 * Checks the instance part of the performance dashboard over the last seven days. Of four ended
 * instances and one running one, only the three that ended today count: two completed and one
 * cancelled. The cycle time is the completed instances' mean duration in minutes, (2 h + 4 h) / 2
 * = 3 h = 180. The single trend entry counts the two completed instances. StageMetrics stays null
 * because it was not among the requested parts.
 */
using System;
using System.Linq;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>The performance dashboard's instance part over the stand-in database: how the ended instances ended and how long the completed ones took.</summary>
    public class PerformanceDashboardServicesTests : DashboardTestBase
    {
        [Fact]
        public void SumsUpTheEndedInstancesOfTheProcessInTheDateRange()
        {
            var viewer = Viewer("viewer");
            var db = app.GetPersistenceContext();
            var now = DateTime.UtcNow;
            // Starts the instance the given number of hours before its end, then sets its status
            // and end date.
            void Ended(string title, int status, double hours, double endedDaysAgo)
            {
                var instance = Instance(title, now.AddDays(-endedDaysAgo).AddHours(-hours), viewer).cf_bp_main_instances;
                instance.status = status;
                instance.end_date = now.AddDays(-endedDaysAgo);
                db.SaveChanges();
            }
            Ended("fast", (int)MainInstanceStatus.Completed, 2, 0);
            Ended("slow", (int)MainInstanceStatus.Completed, 4, 0);
            Ended("dropped", (int)MainInstanceStatus.TermCancel, 1, 0);
            // Ended sixty days ago, outside the last7days range, so it is left out of every count.
            Ended("old", (int)MainInstanceStatus.Completed, 9, 60);
            // Still running and never given an end date, so it is not counted.
            Instance("running", now.AddHours(-1), viewer);
            db.dashboard_security.Add(new dashboard_security { dash_id = dash.id, user_group_id = viewer.user_id, type = 0 });
            db.SaveChanges();

            var result = new InstancePerformanceServices(SignIn(viewer), "dashboardName,instanceSummary,trendMetrics", "{\"dateRangeStr\":\"last7days\"}", 5).Get(bp.bp_id, "overdue");

            Assert.Equal("dash" + tag, result.DashboardName);
            Assert.Equal(3, result.InstanceSummary.TotalCount);
            Assert.Equal(2, result.InstanceSummary.CompletedCount);
            Assert.Equal(1, result.InstanceSummary.CanceledCount);
            // The cycle time is compared to three decimal places.
            Assert.Equal(180, result.InstanceSummary.CycleTime.Value, 3);
            Assert.Equal(2, result.TrendMetrics.Single().TotalCount);
            Assert.Null(result.StageMetrics);
        }
    }
}
