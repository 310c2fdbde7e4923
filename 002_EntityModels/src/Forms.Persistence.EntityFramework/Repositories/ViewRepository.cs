/*
 * Looks up a view profile by id and edits it in place: the name and external link change only when
 * given non-empty, the archived-instance flag always.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class ViewRepository : BaseRepository<cf_view_profile_by_bp>, IViewRepository
    {
        public ViewRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>
        /// Changes the view's name and external link where they are given, and whether it lists archived instances.
        /// </summary>
        public void UpdateViewProfile(int viewId, string viewName = "", string externalUrl = "", bool IncludeArchivedInst = true)
        {
            var view = Find(viewId);
            // An unknown id returns silently, with no error.
            if (view == null)
            {
                return;
            }
            // Null or empty keeps the current value, so neither string can be cleared here.
            if (!string.IsNullOrEmpty(viewName))
            {
                view.view_name = viewName;
            }
            if (!string.IsNullOrEmpty(externalUrl))
            {
                view.external_url = externalUrl;
            }
            // Omitting the flag resets it to true.
            view.include_archived_inst = IncludeArchivedInst;
        }
    }
}
