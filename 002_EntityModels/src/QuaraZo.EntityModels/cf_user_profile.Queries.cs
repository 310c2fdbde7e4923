using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_user_profile
    {
        /// <summary>The time zone the user chose, or null.</summary>
        public static string TryGetTimeZoneBySID(IEntityContext appContext, string sid)
        {
            return appContext.UserRepository.TryGetTimeZoneBySID(sid);
        }

        /// <summary>Records the time zone the user chose.</summary>
        public static void AddTimeZoneBySID(IEntityContext appContext, string sid, string timeZone)
        {
            appContext.UserRepository.AddTimeZoneBySID(sid, timeZone);
        }

        /// <summary>Whether the user is warned when the browser's time zone is not the one of the profile (1, the default) or not (0).</summary>
        public int? is_tz_warning { get; set; }

        /// <summary>Whether the user is to be warned of a time zone that differs from the browser's: 1 (the default) or 0.</summary>
        public static int GetIsTZWarning(IEntityContext appContext, string sid)
        {
            return appContext.GetPersistenceContext().cf_user_profile.Where(p => p.sid == sid).Select(p => p.is_tz_warning).FirstOrDefault() ?? 1;
        }

        /// <summary>Keeps whether the user is to be warned of a time zone that differs from the browser's (1 or 0) and saves.</summary>
        public static void SetIsTZWarning(IEntityContext appContext, string sid, int showWarning)
        {
            var profiles = appContext.GetPersistenceContext().cf_user_profile;
            cf_user_profile profile = profiles.FirstOrDefault(p => p.sid == sid);
            if (profile == null)
            {
                profiles.Add(profile = new cf_user_profile { sid = sid });
            }
            profile.is_tz_warning = showWarning;
            appContext.Commit();
        }

        /// <summary>The user's home page (the bookmark of the list the user starts on, as JSON), or null.</summary>
        public static string GetHomePageBySID(IEntityContext appContext, string sid)
        {
            return appContext.GetPersistenceContext().cf_user_profile.Where(p => p.sid == sid).Select(p => p.home_page).FirstOrDefault();
        }

        /// <summary>Keeps the user's home page (the bookmark as JSON) and saves.</summary>
        public static void UpdateHomePageBySID(IEntityContext appContext, string sid, string homePage)
        {
            var profiles = appContext.GetPersistenceContext().cf_user_profile;
            cf_user_profile profile = profiles.FirstOrDefault(p => p.sid == sid);
            if (profile == null)
            {
                profiles.Add(profile = new cf_user_profile { sid = sid });
            }
            profile.home_page = homePage;
            appContext.Commit();
        }

        /// <summary>The ids of the user's favorite views.</summary>
        public static List<int> GetFavViewList(IEntityContext appContext, string sid)
        {
            return appContext.UserRepository.GetFavViewList(sid);
        }

        /// <summary>Where a user's favorite views hold <paramref name="oldViewId"/>, puts <paramref name="viewId"/> in its place.</summary>
        public static void UpdateFavViewList(IEntityContext appContext, int viewId, int oldViewId)
        {
            string oldId = oldViewId.ToString();
            foreach (var profile in appContext.GetPersistenceContext().cf_user_profile.Where(p => p.fav_view_list.Contains(oldId)).ToList())
            {
                var ids = profile.fav_view_list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (ids.Contains(oldId))
                {
                    profile.fav_view_list = string.Join(",", ids.Select(id => id == oldId ? viewId.ToString() : id));
                }
            }
        }

        /// <summary>Records how the user sorts the manage page.</summary>
        public static void SetManageSortBy(IEntityContext appContext, string sid, string sortBy)
        {
            appContext.UserRepository.SetManageSortBy(sid, sortBy);
        }

        /// <summary>Records how the user groups the tasks of the My Tasks page.</summary>
        public static void SetMyTaskGroupBy(IEntityContext appContext, string sid, string groupBy)
        {
            appContext.UserRepository.SetMyTaskGroupBy(sid, groupBy);
        }

        /// <summary>The hash (the state in the address) the user last had on the page, or null.</summary>
        public static string GetHash(IEntityContext appContext, string sid, string pageName)
        {
            return appContext.UserRepository.GetHash(sid, pageName);
        }

        /// <summary>Records the hash (the state in the address) the user has on the page.</summary>
        public static void SetHash(IEntityContext appContext, string sid, string pageName, string hash)
        {
            appContext.UserRepository.SetHash(sid, pageName, hash);
        }
    }
}
