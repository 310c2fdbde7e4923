using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_view_profile_by_bp
    {
        /// <summary>The reports (views) of the business process, deleted ones too.</summary>
        public static IQueryable<cf_view_profile_by_bp> GetAllViewProfilesByBPId(IEntityContext appContext, int bpId)
        {
            return appContext.GetPersistenceContext().cf_view_profile_by_bp.Where(v => v.cf_business_processes.Any(bp => bp.bp_id == bpId));
        }

        /// <summary>The longest a report's name may be.</summary>
        public const int MaxNameLength = 128;

        /// <summary>
        /// The name a new or renamed report is saved under: <paramref name="name"/> without its outer blanks, cut to
        /// <see cref="MaxNameLength"/> characters. Fails when it is empty (NameIsMissing) or another report that is not deleted
        /// has it, whatever the case (SpecifiedNameExists).
        /// </summary>
        public static string GetTruncatedName(IEntityContext appContext, string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0)
            {
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.NameIsMissing);
            }
            if (name.Length > MaxNameLength)
            {
                name = name.Substring(0, MaxNameLength).TrimEnd();
            }
            var lowered = name.ToLower();
            if (appContext.GetPersistenceContext().cf_view_profile_by_bp.Any(v => !v.is_deleted && v.view_name.ToLower() == lowered))
            {
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.SpecifiedNameExists, name);
            }
            return name;
        }

        /// <summary>The reports (views) with the given ids.</summary>
        public static List<cf_view_profile_by_bp> GetViewProfilesByIds(IEntityContext appContext, IEnumerable<int> viewIds)
        {
            var ids = viewIds.ToList();
            return appContext.GetPersistenceContext().cf_view_profile_by_bp.Where(v => ids.Contains(v.view_id)).ToList();
        }
    }
}
