/*
 * Manages report e-mail schedules. It deletes by id list or by view, checks existence by id or by
 * name and id, and keeps per-user favorites. It also filters an id list down to existing schedules
 * and returns the creator's snapshot.
 */
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IReportSchedulingRepository : IEntityRepository<report_email_scheduling>
    {
        bool DeleteSchedulings(List<int> schedulingIds);
        bool ScheduleExists(string name, int schdulingId);
        bool ScheduleExists(int schdulingId);
        void SetFavorite(int user_id, int schedulingId, bool isFav);
        List<int> FilterExistingSchedules(List<int> schedulingIds);
        List<int> GetFavoriteList(int user_id);
        bool DeleteSchedulingByView(int viewId);
        cf_user_snapshot GetScheduleCreatorSnapshot(int schedulingId);
    }
}
