/*
 * Sets up shared fixtures for dashboard tests and then exercises the instance monitor.
 * DashboardTestBase saves a business process with one main process, a "review" user task in an
 * "Approval" milestone, and a performance dashboard. Its helpers add viewers with a UTC profile,
 * running instances waiting at review, and business-process roles. The tests call
 * DrilldownServices.Get for the signed-in user and check the total, the columns, the rows on one
 * page, a search and the error codes.
 */
using System;
using System.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>A business process of the dashboard and report tests: its main process, a user task step in a milestone, and its dashboard.</summary>
    public abstract class DashboardTestBase : QueryServicesTestBase
    {
        internal cf_business_processes bp;
        internal cf_bp_processes process;
        internal cf_bp_steps review;
        internal dashboard dash;

        protected DashboardTestBase()
        {
            var db = app.GetPersistenceContext();
            bp = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow };
            process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = bp };
            db.cf_bp_processes.Add(process);
            // The process is saved first because the milestone below is tied to it by the
            // process_id value, which exists only after this save.
            db.SaveChanges();
            var milestone = new cf_bp_milestones { name = "Approval", process_id = process.process_id };
            review = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask", cf_bp_milestones = milestone };
            dash = new dashboard { cf_business_processes = bp, name = "dash" + tag, type = DashboardType.PerformanceDashboard };
            db.dashboard.Add(dash);
            db.cf_bp_steps.Add(review);
            db.SaveChanges();
        }

        /// <summary>A user of the tenant (role "user") whose profile sets the time zone the dashboards show dates in.</summary>
        internal cf_users Viewer(string name)
        {
            var user = User(name, "user", "u");
            // The profile is keyed by sid and fixes the time zone at UTC, so dates are shown
            // without a local offset.
            app.GetPersistenceContext().cf_user_profile.Add(new cf_user_profile { sid = user.sid, time_zone = "UTC" });
            app.GetPersistenceContext().SaveChanges();
            return user;
        }

        /// <summary>A running instance of the process, started at <paramref name="started"/>, waiting at the review step.</summary>
        internal cf_bp_worker_instances Instance(string title, DateTime started, cf_users initiator)
        {
            var db = app.GetPersistenceContext();
            // First throws if the initiator has no snapshot row, so the user must have been
            // created through User beforehand.
            var snapshot = db.cf_user_snapshot.First(s => s.user_id == initiator.user_id);
            var instance = new cf_bp_main_instances { cf_bp_processes = process, cf_user_snapshot = snapshot, status = 1, title = title + tag, bp_name = bp.name, start_date = started };
            // The worker points at the review step with status WAITING, and its current_process_id
            // is the saved process, so the instance counts as waiting at review.
            var worker = new cf_bp_worker_instances { cf_bp_main_instances = instance, cf_bp_steps = review, status = RoutingInstanceStatus.WAITING, current_process_id = process.process_id };
            db.cf_bp_worker_instances.Add(worker);
            db.SaveChanges();
            return worker;
        }

        /// <summary>Gives the user the business process role of that name ("admin", "data admin", "submitter").</summary>
        internal void ProcessRole(cf_users user, string roleName)
        {
            var db = app.GetPersistenceContext();
            // A role is looked up by its lowered name with type "b" and reused; Add returns the
            // new entity, so ?? gives a usable role in both cases.
            var role = db.cf_roles.FirstOrDefault(r => r.lowered_role_name == roleName && r.role_type == "b")
                ?? db.cf_roles.Add(new cf_roles { role_name = roleName, lowered_role_name = roleName, role_type = "b" });
            // The grant applies to this fixture's business process only.
            db.cf_users_in_role.Add(new cf_users_in_role { cf_users = user, bizprocess_applied = bp.bp_id, cf_roles = role, date_updated = DateTime.UtcNow });
            db.SaveChanges();
        }
    }

    /// <summary>The instance monitor of a business process (DrilldownServices) over the stand-in database: rows, columns, search, paging and rights.</summary>
    public class DrilldownServicesTests : DashboardTestBase
    {
        [Fact]
        public void ListsTheProcessInstancesSortedPagedAndSearched()
        {
            var monitor = Viewer("monitor");
            ProcessRole(monitor, "data admin");
            // Two instances with different titles and start times, so a page size of 1 separates
            // them and the search can pick out one.
            Instance("beta", DateTime.UtcNow.AddDays(-1), monitor);
            Instance("alpha", DateTime.UtcNow.AddDays(-2), monitor);
            var services = new DrilldownServices(SignIn(monitor), "all");

            // With pageSize 1 only one of the two rows comes back, while TotalCount still counts
            // both.
            var page = services.Get(bp.bp_id, "{}", -1, pageSize: 1);

            Assert.Equal(2, page.TotalCount);
            Assert.Equal("INSTANCENAME", page.MetricColumns.First().ID);
            var row = page.InstanceMetricDCList.Single();
            Assert.Equal("alpha" + tag, row.InstanceName);
            Assert.Equal("alpha" + tag, row.RowData.First());
            // RowData holds the instance name in slot 0 and the current step's name in slot 3.
            Assert.Equal("review", row.RowData[3]);
            Assert.Equal(1, row.MaxStepSize);
            // A user with the "data admin" role can read the monitor but is not reported as admin.
            Assert.False(page.IsAdmin);

            // The STEP retrieval mode limits the rows to instances at the review step, and the
            // search text then narrows them to "beta".
            var found = services.Get(bp.bp_id, "{\"retrievalMode\":\"STEP\",\"stepId\":" + review.step_id + "}", -1, search: "beta");
            Assert.Equal(new[] { "beta" + tag }, found.InstanceMetricDCList.Select(r => r.InstanceName).ToArray());
        }

        [Fact]
        public void AnUnknownReportAndAUserWithoutMonitorRightsAreRefused()
        {
            var monitor = Viewer("monitor");
            ProcessRole(monitor, "data admin");
            // An id that names no metric fails with NoMetricFound even for a user who has monitor
            // rights.
            var unknown = Assert.Throws<LFFormsException>(() => new DrilldownServices(SignIn(monitor), "all").Get(bp.bp_id, "{}", -987654));
            Assert.Equal(FormsErrorCode.NoMetricFound, unknown.GetErrorCode());

            var submitter = Viewer("submitter");
            ProcessRole(submitter, "submitter");
            // The "submitter" role gives no monitor rights, so the same call with the default id
            // -1 is refused.
            var refused = Assert.Throws<LFFormsException>(() => new DrilldownServices(SignIn(submitter), "all").Get(bp.bp_id, "{}", -1));
            Assert.Equal(FormsErrorCode.AccessDenied, refused.GetErrorCode());
        }
    }
}
