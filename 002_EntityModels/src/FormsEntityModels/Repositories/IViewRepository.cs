/*
 * View profile repository; updates by view id, with name, URL and archived-instance flag optional.
 */
using System;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IViewRepository : IEntityRepository<cf_view_profile_by_bp>, IDisposable
    {
        void UpdateViewProfile(int viewId, string viewName = "", string externalUrl = "", bool IncludeArchivedInst = true);
    }
}
