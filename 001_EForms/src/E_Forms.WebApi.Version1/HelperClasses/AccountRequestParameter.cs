using System.Collections.Generic;

namespace E_Forms.WebApi.Version1.HelperClasses
{
    /// <summary>
    /// The account query that a page posts (POST webapi/v1/account, webapi/v1/account/list) instead of putting it in the
    /// URL, e.g. for long id lists; the members left out of the body take the defaults of GET webapi/v1/account.
    /// </summary>
    public class AccountRequestParameter
    {
        public string mode { get; set; }
        public string userFields { get; set; }
        public string draftMode { get; set; }
        public string draftFields { get; set; }
        public string draftSort { get; set; }
        public string teamMode { get; set; }
        public string teamFields { get; set; }
        public string workerResumeMode { get; set; }
        public string workerResumeFields { get; set; }
        public string totalCountMode { get; set; }
        public string filter { get; set; }
        public string userTypeFilter { get; set; }
        public string groupTypeFilter { get; set; }
        public string teamFilter { get; set; }
        public List<string> idFilter { get; set; }
        public List<string> excludeIds { get; set; }
        public int? limit { get; set; }
        public int offset { get; set; }
        public string sort { get; set; }

        /// <summary>
        /// -1: users and groups, 0: users only, 1: groups only.
        /// </summary>
        public int? accountType { get; set; }

        /// <summary>
        /// 1 to match the filter fuzzily, 0 to match it as typed.
        /// </summary>
        public int fuzzySearch { get; set; }

        /// <summary>
        /// Gives each member the body left out its default.
        /// </summary>
        public void SetDefaults()
        {
            mode = mode ?? "all";
            userFields = userFields ?? "all";
            draftMode = draftMode ?? "none";
            draftFields = draftFields ?? "all";
            draftSort = draftSort ?? "date_des";
            teamMode = teamMode ?? "none";
            teamFields = teamFields ?? "all";
            workerResumeMode = workerResumeMode ?? "none";
            workerResumeFields = workerResumeFields ?? "resumeId,workerInstanceId";
            totalCountMode = totalCountMode ?? "hide";
            filter = filter ?? "";
            userTypeFilter = userTypeFilter ?? "";
            groupTypeFilter = groupTypeFilter ?? "";
            teamFilter = teamFilter ?? "";
            limit = limit ?? -1;
            sort = sort ?? "displayname_asc";
            accountType = accountType ?? -1;
        }
    }
}
