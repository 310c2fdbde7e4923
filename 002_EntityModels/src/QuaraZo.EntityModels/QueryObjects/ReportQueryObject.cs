using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>
    /// Queries the reports (views) a user may list: the filter is over the view profiles, the rows are the reports
    /// with their favorite flag set for the user.
    /// </summary>
    public class ReportQueryObject : ViewQueryObject<cf_view_profile_by_bp>
    {
        /// <summary>How many reports meet the filter.</summary>
        public int DoReportCountQuery(Expression<Func<cf_view_profile_by_bp, bool>> where, IEntityContext entityContext)
        {
            return DoQueryForCounts(where, entityContext);
        }

        /// <summary>
        /// The reports that meet the filter, each marked favorite when its id is one of <paramref name="favoriteViewIds"/>,
        /// sorted by the key and then by the second key, the given page of them.
        /// </summary>
        public IEnumerable<cf_v_reports_with_fav> DoReportQuery<TSort, TThenSort>(List<int> favoriteViewIds,
            Expression<Func<cf_view_profile_by_bp, bool>> where,
            Expression<Func<cf_v_reports_with_fav, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<cf_v_reports_with_fav, TThenSort>> thenExpression, SortDirection thenDirection,
            int maximumRows, int startRowIndex, IEntityContext entityContext)
        {
            var viewIds = Filtered(where, entityContext).Select(v => v.view_id);
            var reports = entityContext.GetPersistenceContext().cf_v_reports_with_fav.AsNoTracking()
                .Include(r => r.business_processes).Include(r => r.created_by).Include(r => r.subviews)
                .Where(r => viewIds.Contains(r.view_id)).ToList();
            foreach (var report in reports)
            {
                report.is_favorite = favoriteViewIds != null && favoriteViewIds.Contains(report.view_id);
            }
            return PageInMemory(reports, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex);
        }
    }
}
