using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The schedules that e-mail (or store) a report of a view's subview, and the users' favorite schedules.
    /// </summary>
    public class ReportSchedulingRepository : BaseRepository<report_email_scheduling>, IReportSchedulingRepository
    {
        public ReportSchedulingRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>Deletes the schedules with the users' favorites of them; false when there was none to delete.</summary>
        public bool DeleteSchedulings(List<int> schedulingIds)
        {
            var schedulings = All.Where(s => schedulingIds.Contains(s.scheduling_id)).ToList();
            if (schedulings.Count == 0)
            {
                return false;
            }
            Context.report_email_scheduling_favorite.RemoveRange(Context.report_email_scheduling_favorite.Where(f => schedulingIds.Contains(f.scheduling_id)));
            Set.RemoveRange(schedulings);
            return true;
        }

        /// <summary>True when another schedule than the given one already has the name.</summary>
        public bool ScheduleExists(string name, int schdulingId)
        {
            return All.Any(s => s.scheduling_name == name && s.scheduling_id != schdulingId);
        }

        public bool ScheduleExists(int schdulingId)
        {
            return All.Any(s => s.scheduling_id == schdulingId);
        }

        public void SetFavorite(int user_id, int schedulingId, bool isFav)
        {
            var favorite = Context.report_email_scheduling_favorite.FirstOrDefault(f => f.user_id == user_id && f.scheduling_id == schedulingId);
            if (isFav && favorite == null)
            {
                Context.report_email_scheduling_favorite.Add(new report_email_scheduling_favorite { user_id = user_id, scheduling_id = schedulingId });
            }
            else if (!isFav && favorite != null)
            {
                Context.report_email_scheduling_favorite.Remove(favorite);
            }
        }

        /// <summary>Those of the ids whose schedule still exists.</summary>
        public List<int> FilterExistingSchedules(List<int> schedulingIds)
        {
            return All.Where(s => schedulingIds.Contains(s.scheduling_id)).Select(s => s.scheduling_id).ToList();
        }

        public List<int> GetFavoriteList(int user_id)
        {
            return Context.report_email_scheduling_favorite.Where(f => f.user_id == user_id).Select(f => f.scheduling_id).ToList();
        }

        /// <summary>Deletes the schedules of the view's subviews; false when there was none.</summary>
        public bool DeleteSchedulingByView(int viewId)
        {
            return DeleteSchedulings(All.Where(s => s.report_subview.view_id == viewId).Select(s => s.scheduling_id).ToList());
        }

        public cf_user_snapshot GetScheduleCreatorSnapshot(int schedulingId)
        {
            return All.Where(s => s.scheduling_id == schedulingId).Select(s => s.creator_snapshot).FirstOrDefault();
        }
    }
}
