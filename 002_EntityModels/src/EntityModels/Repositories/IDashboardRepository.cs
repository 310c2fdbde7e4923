/*
 * Handles dashboards. It creates the performance dashboard of a business process from its id or
 * its entity, reads and replaces a dashboard's viewers, and toggles a user's favorite. Dashboards
 * can be looked up by id or by bpid and DashboardType.
 */
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IDashboardRepository: IEntityRepository<dashboard>
    {
        void CreatePerformanceDashboard(int bpid);
        void CreatePerformanceDashboard(cf_business_processes bp);
        void UpdateSecurity(int dash_id, IEnumerable<cf_v_user_group_in_role> viewers);
        IEnumerable<cf_v_user_group_in_role> GetSecurity(int dash_id);
        void ToggleFav(int dash_id, int uid);
        string GetDashboardName(int bpid);
        dashboard GetDashboardById(int id);
        dashboard GetDashboardByBpid(int bpid, DashboardType type);
        IEnumerable<dashboard_security> GetSecurityViewerListByBpid(int bpid, DashboardType type);

    }
}
