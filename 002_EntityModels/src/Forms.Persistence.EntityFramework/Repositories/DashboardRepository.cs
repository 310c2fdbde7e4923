using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The dashboards of business processes (one performance dashboard each), who may view them
    /// (dashboard_security: users and groups) and the users' favorite dashboards.
    /// </summary>
    public class DashboardRepository : BaseRepository<dashboard>, IDashboardRepository
    {
        public DashboardRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public void CreatePerformanceDashboard(int bpid)
        {
            CreatePerformanceDashboard(Context.cf_business_processes.Find(bpid));
        }

        /// <summary>Gives the business process its performance dashboard, named after it, unless it has one.</summary>
        public void CreatePerformanceDashboard(cf_business_processes bp)
        {
            if (GetDashboardByBpid(bp.bp_id, DashboardType.PerformanceDashboard) == null)
            {
                Set.Add(new dashboard { bp_id = bp.bp_id, cf_business_processes = bp, name = bp.name, type = DashboardType.PerformanceDashboard });
            }
        }

        /// <summary>Makes the viewers (users and groups) the only ones who may view the dashboard.</summary>
        public void UpdateSecurity(int dash_id, IEnumerable<cf_v_user_group_in_role> viewers)
        {
            var dash = Find(dash_id);
            Context.dashboard_security.RemoveRange(dash.dashboard_security.ToList());
            foreach (var viewer in viewers)
            {
                // a viewer from a data contract carries its sid only: its id is the user's or the group's of that sid
                int id = viewer.Id != 0 ? viewer.Id : viewer.IsGroup
                    ? Context.cf_usergroups.Where(g => g.sid == viewer.Sid).Select(g => g.group_id).FirstOrDefault()
                    : Context.cf_users.Where(u => u.sid == viewer.Sid).Select(u => u.user_id).FirstOrDefault();
                dash.dashboard_security.Add(new dashboard_security { dash_id = dash_id, user_group_id = id, type = viewer.IsGroup ? 1 : 0 });
            }
        }

        /// <summary>The users and groups who may view the dashboard (read from the users and groups themselves, as the view cf_v_user_group_in_role has them).</summary>
        public IEnumerable<cf_v_user_group_in_role> GetSecurity(int dash_id)
        {
            var security = Context.dashboard_security.Where(s => s.dash_id == dash_id).ToList();
            var userIds = security.Where(s => s.type == 0).Select(s => s.user_group_id).ToList();
            var groupIds = security.Where(s => s.type == 1).Select(s => s.user_group_id).ToList();
            var users = Context.cf_users.Where(u => userIds.Contains(u.user_id)).ToList()
                .Select(u => new cf_v_user_group_in_role { Id = u.user_id, Sid = u.sid, Name = u.username, RDN = u.displayname, Email = u.email, IsActivated = u.is_activated != 0 });
            var groups = Context.cf_usergroups.Where(g => groupIds.Contains(g.group_id)).ToList()
                .Select(g => new cf_v_user_group_in_role { Id = g.group_id, Sid = g.sid, Name = g.full_group_name, RDN = g.friendly_name, IsGroup = true, IsActivated = g.is_activated != 0 });
            return users.Concat(groups).ToList();
        }

        /// <summary>Marks the dashboard a favorite of the user, or no longer.</summary>
        public void ToggleFav(int dash_id, int uid)
        {
            var favorite = Context.dashboard_favorite.FirstOrDefault(f => f.dash_id == dash_id && f.user_id == uid);
            if (favorite == null)
            {
                Context.dashboard_favorite.Add(new dashboard_favorite { dash_id = dash_id, user_id = uid });
            }
            else
            {
                Context.dashboard_favorite.Remove(favorite);
            }
        }

        public string GetDashboardName(int bpid)
        {
            var dash = GetDashboardByBpid(bpid, DashboardType.PerformanceDashboard);
            return dash == null ? null : dash.name;
        }

        public dashboard GetDashboardById(int id)
        {
            return Find(id);
        }

        public dashboard GetDashboardByBpid(int bpid, DashboardType type)
        {
            return All.FirstOrDefault(d => d.bp_id == bpid && d.type == type);
        }

        public IEnumerable<dashboard_security> GetSecurityViewerListByBpid(int bpid, DashboardType type)
        {
            var dash = GetDashboardByBpid(bpid, type);
            return dash == null ? Enumerable.Empty<dashboard_security>() : dash.dashboard_security.ToList();
        }
    }
}
