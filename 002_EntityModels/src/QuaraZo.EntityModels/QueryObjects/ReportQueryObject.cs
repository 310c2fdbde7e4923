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
            // the rows of the view cf_v_reports_with_fav, made from the view profiles themselves: the report's processes,
            // creator and subviews, its type the type of its first subview, scheduled when one of its subviews has a schedule
            var db = entityContext.GetPersistenceContext();
            var views = Filtered(where, entityContext).Include(v => v.cf_business_processes).Include(v => v.cf_user_snapshot).Include(v => v.report_subview).ToList();
            var viewIds = views.Select(v => v.view_id).ToList();
            var scheduled = new HashSet<int>(db.report_email_scheduling.Where(s => viewIds.Contains(s.report_subview.view_id)).Select(s => s.report_subview.view_id));
            var reports = views.Select(v => new cf_v_reports_with_fav
            {
                view_id = v.view_id,
                view_name = v.view_name,
                business_processes = v.cf_business_processes,
                created_by = v.cf_user_snapshot,
                subviews = v.report_subview,
                type = (ReportType)(v.report_subview.OrderBy(r => r.subview_id).Select(r => r.type).FirstOrDefault()),
                hasSchedule = scheduled.Contains(v.view_id) ? "true" : "false",
                is_favorite = favoriteViewIds != null && favoriteViewIds.Contains(v.view_id)
            }).ToList();
            return PageInMemory(reports, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex);
        }
    }
}
