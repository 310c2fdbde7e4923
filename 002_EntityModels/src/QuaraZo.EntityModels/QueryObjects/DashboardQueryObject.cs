using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>
    /// Queries the dashboards a user may list: the filter is over the dashboards, the rows are the dashboard view
    /// with the favorite flag set for the user.
    /// </summary>
    public class DashboardQueryObject : ViewQueryObject<dashboard>
    {
        /// <summary>The dashboards that meet the filter and whose name holds <paramref name="filterByDashboard"/> (when given).</summary>
        private IQueryable<dashboard> Dashboards(Expression<Func<dashboard, bool>> where, string filterByDashboard, IEntityContext entityContext)
        {
            var dashboards = Filtered(where, entityContext);
            return string.IsNullOrEmpty(filterByDashboard) ? dashboards : dashboards.Where(d => d.name.Contains(filterByDashboard));
        }

        /// <summary>How many dashboards meet the filter and the name filter.</summary>
        public int DoQueryForCounts(Expression<Func<dashboard, bool>> where, string filterByDashboard, int userId, IEntityContext entityContext)
        {
            return Dashboards(where, filterByDashboard, entityContext).Count();
        }

        /// <summary>
        /// The dashboards that meet the filter and the name filter, each marked favorite when the user chose it,
        /// sorted by the key and then by the second key, the given page of them.
        /// </summary>
        public IEnumerable<v_dashboard> DoQuery<TSort, TThenSort>(Expression<Func<dashboard, bool>> where, string filterByDashboard,
            Expression<Func<v_dashboard, TSort>> sortExpression, Expression<Func<v_dashboard, TThenSort>> thenExpression,
            SortDirection sortDirection, SortDirection thenDirection, int userId, int maximumRows, int startRowIndex, IEntityContext entityContext)
        {
            var db = entityContext.GetPersistenceContext();
            var dashIds = Dashboards(where, filterByDashboard, entityContext).Select(d => d.id);
            var favorites = new HashSet<int>(db.dashboard_favorite.Where(f => f.user_id == userId).Select(f => f.dash_id));
            // the rows of the view v_dashboard (a dashboard with its process's name), made from the dashboards themselves
            var rows = db.dashboard.AsNoTracking().Where(d => dashIds.Contains(d.id))
                .Select(d => new { d.id, d.bp_id, d.name, process_name = d.cf_business_processes.name, d.type }).ToList()
                .Select(d => new v_dashboard { dash_id = d.id, bp_id = d.bp_id, name = d.name, process_name = d.process_name, type = ((int)d.type).ToString(), is_favorite = favorites.Contains(d.id) })
                .ToList();
            return PageInMemory(rows, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex);
        }
    }
}
