/*
 * Answers user, group and account queries: it builds LINQ predicates and sort keys over cf_users
 * and cf_usergroups, runs them through the query objects or the persistence context, and turns the
 * rows into UserDC or AccountDC objects. One parameters object, set at construction, drives every
 * conversion. It decides which fields are filled (through _FieldSelector), whether drafts and
 * teams are attached and whether total counts are computed, and the public queries may switch it
 * to limited rights before converting. Conversions can issue more queries per row for drafts,
 * teams and task counts. The New* methods are a separate path: they project groups and users into
 * cf_v_user_group_in_role rows, then concatenate, sort, filter by kind and page them as one query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.SharedServices.QueryServices
{
    // Database query logic for users and groups that contain the user term.
    public class UserServices : ApiQueryServices, IUserServices
    {
        /// <summary>
        /// Query settings shared by every call on this instance. The converters read DraftMode,
        /// TeamMode, TotalCountPopulationMode and the nested draft and team parameters from it, and
        /// the public queries call SetLimitedRights on this same object.
        /// </summary>
        private QueryParameters.IUserQueryParameters _UserQueryParameters;
        /// <summary>
        /// The parameters object seen as a field selector. The cast result is cached in
        /// _fieldSelector once it is non-null. The cast throws InvalidCastException if the
        /// parameters object does not implement IFieldsSelector.
        /// </summary>
        protected IFieldsSelector _FieldSelector => this._fieldSelector ?? (this._fieldSelector = (IFieldsSelector)_UserQueryParameters);
        private IFieldsSelector _fieldSelector;
        /// <summary>
        /// These query objects are created with the instance and reused by every method.
        /// _UserQueryObject serves the user list, count and snapshot queries.
        /// </summary>
        private UserQueryObject _UserQueryObject = new UserQueryObject();
        private QueryObject<cf_usergroups> _GroupQueryObject = new QueryObject<cf_usergroups>();
        /// <summary>
        /// Used only for the MyTaskOwnedCount and MyTaskAvailableCount counts in the two cf_users
        /// converters.
        /// </summary>
        private WorkerResumeQueryObject _WorkerResumeQueryObject = new WorkerResumeQueryObject();
        private IAvatarHelper _AvatarHelper;
        protected IAvatarHelper AvatarHelper
        {
            get
            {
                // The helper is built on first access from the avatar settings options in the
                // context's option repository and reused after that, so the options are read once
                // per instance.
                if (_AvatarHelper == null)
                {
                    _AvatarHelper = new AvatarHelper(_WebApiContext.OptionRepository.GetFormsOptions(OptionKeys.AvatarSettingsSchemaDefinition, false));
                }
                return _AvatarHelper;
            }
        }
        /// <summary>
        /// Cache for the snapshot overload of ConvertToDataContract. A snapshot that the dictionary
        /// considers equal to one already converted gets the same UserDC object back for as long as
        /// this instance lives.
        /// </summary>
        private Dictionary<cf_user_snapshot, UserDC> _dcStore = new Dictionary<cf_user_snapshot, UserDC>();

        /// <summary>
        /// Sets nothing here, so _UserQueryParameters stays null with this constructor.
        /// </summary>
        public UserServices()
        {
        }

        /// <summary>
        ///     Constructor for GetUsersUserQueryParameters. Provide all required fields for parameters.
        /// </summary>
        /// <param name="webApiContext">Web API Context that provides database access to query user information from.</param>
        /// <param name="mode">User population mode.</param>
        /// <param name="user_fields">UserDC fields selector. Accepted values: a comma separated string of fully qualified property names. Example: "UserDC.Username, UserDC.DisplayName"</param>
        /// <param name="draftMode">Whether to populate draft. Accepted values: "all","none"</param>
        /// <param name="draft_fields">DraftDC fields selector. Accepted values: a comma separated string of fully qualified property names. Example: "DraftDC.SubmissionId, DraftDC.FormId"</param>
        /// <param name="teamMode">Whether to populate team. Accepted values: "manager","none","participant"</param>
        /// <param name="team_fields">TeamDC fields selector. Accepted values: a comma separated string of fully qualified property names. Example: "TeamDC.Name, TeamDC.Sid"</param>
        /// <param name="workerResumeMode">Whether to populate workerResume. Accepted values: "all","none"</param>
        /// <param name="workerResume_fields">WorkerResumeDC fields selector. Accepted values: a comma separated string of fully qualified property names. Example: "UserDC.WorkerResumeUri, UserDC.TasksOwnedCount"</param>
        /// <param name="totalCountMode">Whether or not to include total count. Accepted values: show or hide, case insensitive.</param>
        public UserServices(IWebApiContext webApiContext, string mode, string user_fields, string draftMode, string draft_fields, string teamMode, string team_fields, string workerResumeMode = "none", string workerResume_fields = "", string totalCountMode = "hide")
        {
            // The mode strings and comma-separated field lists are passed unparsed to
            // UserQueryParameters. The team, draft and worker-resume settings all end up in that
            // one object.
            _UserQueryParameters = new QueryParameters.UserQueryParameters(mode, user_fields, draftMode, draft_fields, teamMode, team_fields, workerResumeMode, workerResume_fields, totalCountMode);
            this._WebApiContext = webApiContext;
        }

        /// <summary>
        ///     Constructor for GetUsersUserQueryParameters.
        /// </summary>
        /// <param name="webApiContext">Web API Context that provides database access to query user information from.</param>
        /// <param name="UserQueryParameters">User query parameters defined for the query.</param>
        public UserServices(IWebApiContext webApiContext, QueryParameters.IUserQueryParameters UserQueryParameters)
        {
            // The caller's parameters object is kept by reference, so SetLimitedRights and the
            // team-parameter changes in the converters act on the caller's object.
            this._UserQueryParameters = UserQueryParameters;
            this._WebApiContext = webApiContext;
        }

        /// <summary>
        /// Constructor for GetUsers with default UserQueryParameters.
        /// </summary>
        /// <param name="webApiContext">Web API Context that provides database access to query user information from.</param>
        public UserServices(IWebApiContext webApiContext)
            : this(webApiContext, "all", "all", "none", "", "none", "")
        {
            this._WebApiContext = webApiContext;
        }

        /// <summary>
        /// Returns one activated user by SID, with drafts ordered by draft_sort when drafts are
        /// enabled.
        /// </summary>
        public UserDC Get(string sid, string draft_sort)
        {
            // The requesting identity. A caller without FILL_FORMS_NECESSARY_INFO_RO gets limited
            // rights unless it asks about its own SID. A null identity always gets limited rights.
            var lfIdent = LfFormsRoles.Current.GetObnevioIdentity();
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO))
            {
                if (lfIdent == null || lfIdent.SID != sid)
                {
                    _UserQueryParameters.SetLimitedRights();
                }
            }

            // A missing SID raises UserSid1NotFound with the SID as its argument. A deactivated
            // user raises AccountIsDeactivated. Only activated users reach the conversion.
            cf_users user = _WebApiContext.UserRepository.GetUserBySID(sid);

            if (user == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserSid1NotFound, new Object[] {sid});
            }

            if (!user.IsActivated)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccountIsDeactivated);
            }

            // The conversion fills only the selected fields and may query drafts, teams and task
            // counts for this user.
            return ConvertToDataContract(user, draft_sort);
        }

        /// <summary>
        /// Returns a user DC list of users ordered by sort parameter, based on the UserQueryObject.
        /// </summary>
        /// <param name="filter">String value the user needs to contain.</param>
        /// <param name="userTypeFilter">User types to filter in the query.</param>
        /// <param name="teamFilter">Team IDs that user needs to have active memberships in.</param>
        /// <param name="draft_sort">Query string value that determines the sorting option for drafts.</param>
        /// <param name="limit">
        ///     Number of records to return.
        ///     <br></br> 0 means everything.
        ///     <br></br> Negative value means 0.
        /// </param>
        /// <param name="offset">
        ///     Number of records to skip.
        ///     <br></br> Negative value means 0.
        /// </param>
        /// <param name="sort">Query string value that determines the sorting option for users and user groups.</param>
        /// <param name="idFilter">Sid to filter on the query</param>
        /// <returns>The UserServices' UserDC list of users ordered by sort parameter.</returns>
        /// <param name="isFuzzySearch">The user name or display name contains the filter; else it starts with it.</param>
        public UserDCListResponse Get(string filter, string userTypeFilter, string teamFilter, string draft_sort, int limit,
            int offset, string sort, List<string> idFilter = null, bool isFuzzySearch = true)
        {
            // There is no own-SID exception here: any caller without the role gets limited rights
            // before the rows are converted.
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO))
            {
                _UserQueryParameters.SetLimitedRights();
            }

            var response = new UserDCListResponse();
            response.UserDCList = new UserDCList();
            // The predicate keeps activated, positive-ID users of the requester's tenant that pass
            // the name, type, team and SID filters. This path passes no exclusions and uses fuzzy
            // or prefix matching, never exact matching.
            var whereClause = GetBasicWhereClause(filter, userTypeFilter, teamFilter, idFilter, null, false, isFuzzySearch);
            // GetUserSortingMode returns QuerySortParameter<cf_users, string> for every input, so
            // this cast holds for any sort string.
            var sortingMode = (QuerySortParameter<cf_users, string>)GetUserSortingMode(sort);
            // The same key and direction fill both sort slots of DoViewQuery. limit and offset are
            // passed through unchanged.
            var users = _UserQueryObject.DoViewQuery(whereClause, sortingMode.SortKey, sortingMode.SortDirection, sortingMode.SortKey, sortingMode.SortDirection, limit, offset, null, _WebApiContext.AppContext);
            foreach (var user in users)
            {
                response.UserDCList.Add(ConvertToDataContract(user, draft_sort));
            }


            // The count reuses the same predicate without limit or offset, so it gives the number
            // of matching users, not the page size. It costs a second query and runs only in Show
            // mode.
            if (_UserQueryParameters.TotalCountPopulationMode == QueryParameters.TotalCountListingMode.Show)
            {
                response.TotalCount = _UserQueryObject.DoQueryForCounts(whereClause, _WebApiContext.AppContext);
            }

            return response;
        }

        /// <summary>
        /// Returns an account DC list of users ordered by sort parameter, based on the UserQueryObject.
        /// </summary>
        /// <param name="filter">String value the user needs to contain.</param>
        /// <param name="userTypeFilter">User types to filter in the query.</param>
        /// <param name="teamFilter">Team IDs that user needs to have active memberships in.</param>
        /// <param name="draft_sort">Query string value that determines the sorting option for drafts.</param>
        /// <param name="limit">
        ///     Number of records to return.
        ///     <br></br> 0 means everything.
        ///     <br></br> Negative value means 0.
        /// </param>
        /// <param name="offset">
        ///     Number of records to skip.
        ///     <br></br> Negative value means 0.
        /// </param>
        /// <param name="sort">Query string value that determines the sorting option for users.</param>
        /// <param name="idFilter">Sid to filter on the query</param>
        /// <param name="excludeIds">Sids to exclude from the query</param>
        /// <returns>The AccountDC list of users ordered by sort parameter.</returns>
        public List<AccountDC> GetUserAccountDC(string filter, string userTypeFilter, string teamFilter, string draft_sort, int limit, int offset, string sort, List<string> idFilter = null, List<string> excludeIds = null)
        {
            // Same rights rule as the list Get: any caller without the role gets limited rights.
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO))
            {
                _UserQueryParameters.SetLimitedRights();
            }

            // GetViewListQuery uses the default search of GetBasicWhereClause, which is a fuzzy
            // contains match. ToList runs the user query once, before the per-user conversions run
            // their own queries.
            var users = GetViewListQuery(limit, offset, sort, filter, userTypeFilter, teamFilter, idFilter, excludeIds).ToList();
            var list = new List<AccountDC>();
            foreach (var user in users)
            {
                list.Add(ConvertToAccountDC(user, draft_sort));
            }
            return list;
        }

        /// <summary>
        /// Returns the first limit active groups that match the filters, as AccountDC objects with
        /// no total count.
        /// </summary>
        public List<AccountDC> GetGroupAccountDC(string filter, string sort, int limit, List<string> idFilter = null,
            List<string> excludeIds = null, string groupFilter = "")
        {
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO))
            {
                _UserQueryParameters.SetLimitedRights();
            }

            var list = new List<AccountDC>();
            // dynamic lets SortKey and SortDirection be read without a cast. GetGroupSortingMode
            // returns QuerySortParameter<cf_usergroups, string> for every input.
            dynamic sortingMode = GetGroupSortingMode(sort);

            // Fuzzy matching is fixed to true, so the name filter is a contains match on the
            // friendly or full group name.
            Expression<Func<cf_usergroups, bool>> query = GetGroupWhereClause(filter, idFilter, excludeIds, groupFilter, true);

            // The offset is fixed at 0, so this overload can only return the first page.
            var groupList = _GroupQueryObject.DoQuery<string, string>(query, sortingMode.SortKey, sortingMode.SortDirection, sortingMode.SortKey, sortingMode.SortDirection, limit, 0, null, _WebApiContext.AppContext);
            foreach (var group in groupList)
            {
                list.Add(ConvertGroupToAccountDC(group));
            }
            return list;
        }

        /// <summary>
        /// The users (as accounts) that the filters keep, ordered by <paramref name="sort"/>, the page of <paramref name="limit"/>
        /// (negative: all) from <paramref name="offset"/>, with how many the filters keep where the total count is asked for.
        /// The name filter: with <paramref name="isFuzzySearch"/> the user name or display name contains it, else with
        /// <paramref name="isExactSearch"/> the user name, display name or e-mail is it, else the user name or display name starts with it.
        /// </summary>
        public AccountDCListResponse GetUserAccountDC(string filter, string userTypeFilter, string teamFilter, string draft_sort, int limit, int offset, string sort,
            List<string> idFilter, List<string> excludeIds, bool isExactSearch, bool isFuzzySearch)
        {
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO))
            {
                _UserQueryParameters.SetLimitedRights();
            }

            // This overload passes excludeIds and both search flags on. When both flags are true,
            // fuzzy matching wins because GetBasicWhereClause tests it first.
            var whereClause = GetBasicWhereClause(filter, userTypeFilter, teamFilter, idFilter, excludeIds, isExactSearch, isFuzzySearch);
            var sortingMode = (QuerySortParameter<cf_users, string>)GetUserSortingMode(sort);
            var users = _UserQueryObject.DoViewQuery(whereClause, sortingMode.SortKey, sortingMode.SortDirection, sortingMode.SortKey, sortingMode.SortDirection, limit, offset, null, _WebApiContext.AppContext);

            // ToList evaluates the Select once, so each returned user is converted exactly once.
            var response = new AccountDCListResponse { AccountDCList = users.Select(u => ConvertToAccountDC(u, draft_sort)).ToList() };
            // As in the list Get, the count uses the unpaged predicate and runs only in Show mode.
            if (_UserQueryParameters.TotalCountPopulationMode == QueryParameters.TotalCountListingMode.Show)
            {
                response.TotalCount = _UserQueryObject.DoQueryForCounts(whereClause, _WebApiContext.AppContext);
            }
            return response;
        }

        /// <summary>
        /// The active groups (as accounts) that the filters keep, ordered by <paramref name="sort"/>, the page of <paramref name="limit"/>
        /// (negative: all) from <paramref name="offset"/>, with their total count where it is asked for. The name filter is
        /// matched as contained with <paramref name="isFuzzySearch"/>, else as the start of the name. Groups are no team's
        /// members: a team filter keeps none.
        /// </summary>
        public AccountDCListResponse GetGroupAccountDC(string filter, string teamFilter, string sort, int limit, int offset, List<string> idFilter,
            List<string> excludeIds, string groupFilter, bool isFuzzySearch)
        {
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO))
            {
                _UserQueryParameters.SetLimitedRights();
            }

            var response = new AccountDCListResponse { AccountDCList = new List<AccountDC>() };
            // The query is built on the context's cf_usergroups set, so the ordering, Skip, Take
            // and Count below all run against the same filtered IQueryable.
            IQueryable<cf_usergroups> groups = _WebApiContext.AppContext.GetPersistenceContext().cf_usergroups
                .Where(GetGroupWhereClause(filter, idFilter, excludeIds, groupFilter, isFuzzySearch));
            if (!string.IsNullOrEmpty(teamFilter))
            {
                // Any non-empty teamFilter adds an always-false condition. For example, teamFilter
                // "3" gives no groups and a TotalCount of 0 in Show mode.
                groups = groups.Where(ug => false);
            }

            // The cast holds because GetGroupSortingMode always builds the cf_usergroups, string
            // form.
            var sortingMode = (QuerySortParameter<cf_usergroups, string>)GetGroupSortingMode(sort);
            // Negative offsets are clamped to 0 before Skip, so an offset of -5 skips nothing.
            IQueryable<cf_usergroups> page = (sortingMode.SortDirection == SortDirection.ASC ? groups.OrderBy(sortingMode.SortKey) : groups.OrderByDescending(sortingMode.SortKey))
                .Skip(Math.Max(offset, 0));
            // A limit of 0 yields an empty page, and a negative limit keeps every remaining group.
            // GetUserAndGroupAccountDC passes -1 to get all of them.
            if (limit >= 0)
            {
                page = page.Take(limit);
            }
            // ToList runs the paged query, and the conversion to AccountDC then happens in memory.
            response.AccountDCList.AddRange(page.ToList().Select(ConvertGroupToAccountDC));
            if (_UserQueryParameters.TotalCountPopulationMode == QueryParameters.TotalCountListingMode.Show)
            {
                // Counts the filtered query before ordering and paging, which is every matching
                // group.
                response.TotalCount = groups.Count();
            }
            return response;
        }

        /// <summary>
        /// The users and the groups that the filters keep as one list (the users and groups page), ordered by display name as
        /// <paramref name="sort"/> says, the page of <paramref name="limit"/> (negative: all) from <paramref name="offset"/>, with
        /// the total count of both where it is asked for.
        /// </summary>
        public AccountDCListResponse GetUserAndGroupAccountDC(string filter, string userTypeFilter, string groupTypeFilter, string teamFilter, string draft_sort,
            int limit, int offset, string sort)
        {
            // Both halves are fetched in full (limit -1, offset 0) with fuzzy name matching,
            // because paging can only be done after the two lists are merged and re-sorted. Every
            // matching user and group is loaded and converted before the page is cut.
            var users = GetUserAccountDC(filter, userTypeFilter, teamFilter, draft_sort, -1, 0, sort, null, null, false, true);
            // groupTypeFilter becomes the group-type list of GetGroupWhereClause. A non-empty
            // teamFilter empties the group half, so only users remain.
            var groups = GetGroupAccountDC(filter, teamFilter, sort, -1, 0, null, null, groupTypeFilter, true);
            IEnumerable<AccountDC> accounts = users.AccountDCList.Concat(groups.AccountDCList);
            // The merged list is sorted in memory by DisplayName only, ignoring case under the
            // current culture. A sort string ending in "_des" gives descending order; anything
            // else, including null, gives ascending. The order each half had from the sort string
            // is replaced.
            accounts = sort != null && sort.EndsWith("_des")
                ? accounts.OrderByDescending(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                : accounts.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase);
            // Example: with 3 users and 2 groups, offset 2 and limit 2 return the third and fourth
            // of the 5 merged accounts. A negative limit returns everything from the offset on.
            accounts = accounts.Skip(Math.Max(offset, 0));
            var response = new AccountDCListResponse { AccountDCList = (limit >= 0 ? accounts.Take(limit) : accounts).ToList() };
            if (_UserQueryParameters.TotalCountPopulationMode == QueryParameters.TotalCountListingMode.Show)
            {
                // Each half sets TotalCount only in Show mode, and GetValueOrDefault turns an
                // unset count into 0 before the two are added.
                response.TotalCount = users.TotalCount.GetValueOrDefault() + groups.TotalCount.GetValueOrDefault();
            }
            return response;
        }

        /// <summary>The account, user or group, whose SID is <paramref name="sid"/>; refused where there is none.</summary>
        public AccountDC GetSingleAccount(string sid)
        {
            // As in the single-user Get, rights are limited unless the caller holds the role or
            // asks about its own SID.
            var lfIdent = LfFormsRoles.Current.GetObnevioIdentity();
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO))
            {
                if (lfIdent == null || lfIdent.SID != sid)
                {
                    _UserQueryParameters.SetLimitedRights();
                }
            }
            // Users are looked up first, so when a user and a group share a SID the user is
            // returned. Unlike Get, this path does not refuse a deactivated user.
            cf_users user = _WebApiContext.UserRepository.GetUserBySID(sid);
            if (user != null)
            {
                return ConvertToAccountDC(user, null);
            }
            // Groups are searched only when no user has the SID. When neither exists,
            // UserSid1NotFound is thrown with the SID as its argument.
            cf_usergroups group = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, sid);
            if (group != null)
            {
                return ConvertGroupToAccountDC(group);
            }
            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserSid1NotFound, new Object[] { sid });
        }

        /// <summary>
        /// The group <paramref name="id"/> with its active members that the name filter keeps (contained in the user name or
        /// display name), ordered by <paramref name="sort"/>, the page of <paramref name="limit"/> from <paramref name="offset"/>,
        /// and how many members the filter keeps; refused where there is no such group.
        /// </summary>
        public GroupInfoDC GetGroupInfoDC(int id, string filter, int limit, int offset, string sort)
        {
            // The group is found by numeric group_id with no activation condition. A missing id
            // raises GroupNotFound with the id as its argument.
            cf_usergroups group = _WebApiContext.AppContext.GetPersistenceContext().cf_usergroups.FirstOrDefault(g => g.group_id == id);
            if (group == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserGroup_SyncGroup_GroupNotFound, new Object[] { id });
            }

            // Members are activated users linked to the group through cf_usergroups. Unlike
            // GetBasicWhereClause, this predicate has no tenant or positive-ID condition.
            Expression<Func<cf_users, bool>> whereClause = u => u.is_activated != 0 && u.cf_usergroups.Any(g => g.group_id == id);
            if (!string.IsNullOrEmpty(filter))
            {
                // Here the name filter is always a contains match on the user name or display
                // name.
                whereClause = whereClause.And(u => u.username.Contains(filter) || u.displayname.Contains(filter));
            }
            // The sort string uses the user sort keys, so null or unknown values sort ascending by
            // display name.
            var sortingMode = (QuerySortParameter<cf_users, string>)GetUserSortingMode(sort);
            var members = _UserQueryObject.DoViewQuery(whereClause, sortingMode.SortKey, sortingMode.SortDirection, sortingMode.SortKey, sortingMode.SortDirection, limit, offset, null, _WebApiContext.AppContext);
            // TotalCount is computed on every call, regardless of TotalCountPopulationMode, and
            // counts the filtered members, not the page.
            return new GroupInfoDC
            {
                Group = ConvertGroupToAccountDC(group),
                Members = members.Select(u => ConvertToAccountDC(u, null)).ToList(),
                TotalCount = _UserQueryObject.DoQueryForCounts(whereClause, _WebApiContext.AppContext)
            };
        }

        /// <summary>
        /// Builds the group predicate used by both GetGroupAccountDC overloads.
        /// </summary>
        private Expression<Func<cf_usergroups, bool>> GetGroupWhereClause(string filter, List<string> idFilter, List<string> excludeIds, string groupFilter, bool isFuzzySearch)
        {
            // The predicate starts from activated groups, and each filter is ANDed on. A null or
            // empty filter adds nothing.
            Expression<Func<cf_usergroups, bool>> query = ug => ug.is_activated != 0;
            if (!string.IsNullOrEmpty(filter))
            {
                // Fuzzy means contains. Otherwise the filter must be a prefix of friendly_name or
                // full_group_name.
                query = isFuzzySearch
                    ? query.And(ug => ug.friendly_name.Contains(filter) || ug.full_group_name.Contains(filter))
                    : query.And(ug => ug.friendly_name.StartsWith(filter) || ug.full_group_name.StartsWith(filter));
            }

            // A null or empty id list means no SID restriction, not "match nothing".
            if (idFilter != null && idFilter.Count() != 0)
            {
                query = query.And(ug => idFilter.Contains(ug.sid));
            }

            if (!string.IsNullOrEmpty(groupFilter))
            {
                // Types are compared case-insensitively by lowercasing both sides. Tokens are not
                // trimmed, so "W, A" yields "w" and " a".
                var groups = groupFilter.Split(',').Select(i => i.ToLower()).ToList();
                query = query.And(ug => groups.Contains(ug.group_type.ToLower()));
            }

            if (excludeIds != null && excludeIds.Count() != 0)
            {
                // Exclusion is ANDed with inclusion, so a SID that appears in both lists is left
                // out.
                query = query.And(ug => !excludeIds.Contains(ug.sid));
            }
            return query;
        }

        /// <summary>
        /// Returns the unique UserDC list of the user snapshot based on the UserQueryObject criteria.
        /// </summary>
        /// <param name="sids">array of user snapshot sids.</param>
        /// <returns>the unique UserDC list of the user snapshot based on the UserQueryObject criteria.</returns>
        public UserDCList GetFromSnapshot(string[] sids)
        {
            // FastContains builds a membership predicate on the snapshot's "sid" column from the
            // given SIDs.
            Expression<Func<cf_user_snapshot, bool>> sidFilter =
                QuaraZo.EntityModels.QueryObjects.Utility.FastContains<cf_user_snapshot, string>(
                    sids.ToList(), "sid");
            var users = _UserQueryObject.DoQueryOnSnapshot(sidFilter, true, _WebApiContext.AppContext);
            UserDCList userDCList = new UserDCList();
            foreach (var user in users)
            {
                // The snapshot overload caches by snapshot in _dcStore, so a snapshot that comes
                // back twice maps to the same UserDC instance.
                userDCList.Add(ConvertToDataContract(user, null));
            }
            return userDCList;
        }

        /// <summary>
        /// Returns the Latest user snapshot for each unique user sid as a dictionary from user-sid : user snapshot object.
        /// </summary>
        /// <param name="entityContext">current entity execution context provider to query the latest snapshot</param>
        /// <param name="sids">list of user sids to query</param>
        /// <returns>The Latest user snapshot for each unique user sid as a dictionary from user-sid : user snapshot object.</returns>
        public static Dictionary<string, cf_user_snapshot> GetLatestUserSnapshotsDict(IEntityContext entityContext, List<string> sids)
        {
            // The method is static, so it uses its own UserQueryObject and the given entity
            // context and touches no instance state.
            UserQueryObject query = new UserQueryObject();
            Expression<Func<cf_user_snapshot, bool>> sidFilter =
                QuaraZo.EntityModels.QueryObjects.Utility.FastContains<cf_user_snapshot, string>(
                    sids.ToList(), "sid");
            var snapshots = query.DoQueryOnSnapshot(sidFilter, true, entityContext).ToList();
            // ToDictionary throws ArgumentException if two snapshots share a SID, so the result
            // depends on the query returning one snapshot per SID. SIDs with no snapshot are
            // simply missing from the dictionary.
            return snapshots.ToDictionary(snapshot => snapshot.sid, snapshot => snapshot);
        }

        /// <summary>
        /// Converts a group entity into an AccountDC, filling only the fields the selector picks.
        /// </summary>
        public AccountDC ConvertGroupToAccountDC(cf_usergroups usergroup)
        {
            // AccountType is always set. Unselected string fields get the literal "__NA", while an
            // unselected ID or IsActivated keeps its default value.
            AccountDC account = new AccountDC();
            account.AccountType = AccountType.usergroup;
            if (_FieldSelector.IsSelected(() => account.ID))
            {
                account.ID = usergroup.group_id;
            }

            if (_FieldSelector.IsSelected(() => account.DisplayName))
            {
                // The display name falls back to full_group_name when friendly_name is null or
                // empty, so null and "" behave the same.
                account.DisplayName = usergroup.friendly_name;
                if (String.IsNullOrEmpty(account.DisplayName))
                {
                    account.DisplayName = usergroup.full_group_name;
                }
            }
            else
            {
                account.DisplayName = "__NA";
            }

            account.FullName = _FieldSelector.IsSelected(() => account.FullName) ? usergroup.full_group_name : "__NA";
            account.Sid = _FieldSelector.IsSelected(() => account.Sid) ? usergroup.sid : "__NA";
            account.GroupType = _FieldSelector.IsSelected(() => account.GroupType) ? usergroup.group_type : "__NA";

            if (_FieldSelector.IsSelected(() => account.IsActivated))
            {
                // Any nonzero is_activated counts as activated.
                account.IsActivated = (usergroup.is_activated == 0) ? false : true;
            }

            return account;
        }

        /// <summary>
        /// Converts a user entity into an AccountDC. It also attaches drafts, teams and the
        /// caller's own task counts when the parameters ask for them.
        /// </summary>
        public AccountDC ConvertToAccountDC(cf_users user, string draft_sort)
        {
            // The field handling matches ConvertGroupToAccountDC: AccountType is always set, and
            // unselected strings become "__NA".
            AccountDC account = new AccountDC();
            account.AccountType = AccountType.user;

            if (_FieldSelector.IsSelected(() => account.ID))
            {
                account.ID = user.user_id;
            }

            if (_FieldSelector.IsSelected(() => account.DisplayName))
            {
                // Built-in users, found by user_id, take their display name from the built-in
                // definition. The username is shown only when the chosen display name is null or
                // empty.
                var builtInUser = BuiltInUsers.GetBuiltInUser(user.user_id);
                if (builtInUser != null)
                {
                    account.DisplayName = builtInUser.GetDisplayName();
                }
                else
                {
                    account.DisplayName = user.displayname;
                }

                if (String.IsNullOrEmpty(account.DisplayName))
                {
                    account.DisplayName = user.username;
                }
            }
            else
            {
                account.DisplayName = "__NA";
            }

            account.Email = _FieldSelector.IsSelected(() => account.Email) ? user.email : "__NA";
            // For users, FullName carries the username, not the display name.
            account.FullName = _FieldSelector.IsSelected(() => account.FullName) ? user.username : "__NA";
            account.Sid = _FieldSelector.IsSelected(() => account.Sid) ? user.sid : "__NA";

            if (_FieldSelector.IsSelected(() => account.UserType))
            {
                account.UserType = user.UserType;
            }
            if (_FieldSelector.IsSelected(() => account.IsActivated))
            {
                account.IsActivated = user.IsActivated;
            }

            // Drafts are attached only in ALL mode. A new DraftServices and one GetDrafts call are
            // made for each converted account.
            if (_UserQueryParameters.DraftMode == QueryParameters.DraftListingMode.ALL)
            {
                DraftServices draftServices = new DraftServices(this._WebApiContext, _UserQueryParameters.DraftQueryParameters);
                // draft_sort picks the order, and only "datecr_asc" gives ascending. The key
                // expression is compiled and applied in memory to whatever GetDrafts returns.
                var sortingMode = GetDraftSortingMode(draft_sort);
                if (sortingMode.SortDirection == SortDirection.Descending)
                {
                    account.Drafts =
                        draftServices.Get(
                            (IEnumerable<cf_submissions>)_WebApiContext.UserRepository.GetDrafts(user)
                                .OrderByDescending(sortingMode.SortKey.Compile()));
                }
                else
                {
                    account.Drafts =
                        draftServices.Get(
                            (IEnumerable<cf_submissions>)_WebApiContext.UserRepository.GetDrafts(user)
                                .OrderBy(sortingMode.SortKey.Compile()));
                }
            }

            if (_UserQueryParameters.TeamMode != QuaraZo.EntityModels.Repositories.TeamListingMode.NONE)
            {
                // do not include users in teams.
                var teamParameters = _UserQueryParameters.TeamQueryParameters;
                // User population in the team parameters is set to NONE before TeamServices is
                // built from them.
                teamParameters.GetUserQueryParameters().UserPopulationMode = QueryParameters.UserListingMode.NONE;
                TeamServices teamServices = new TeamServices(_WebApiContext, teamParameters);
                // TeamMode both turns this block on and is passed to TeamServices.Get to choose
                // which of the user's teams are listed.
                account.Teams = teamServices.Get(user, _UserQueryParameters.TeamMode);
            }

            // Task counts are computed only when the account belongs to the logged-on user. For
            // anyone else these fields stay unset even when they are selected.
            if (_FieldSelector.IsSelected(() => account.MyTaskOwnedCount) && _WebApiContext.CurrentLogonUserStub.SID == user.sid)
            {
                // The owned count covers active worker-resume rows whose task owner snapshot
                // belongs to this user_id.
                int myTaskOwnedCount = _WorkerResumeQueryObject.DoQueryForCounts(wtr =>
                        wtr.task_owner_snapshot != null &&
                        wtr.task_owner_snapshot.user_id == user.user_id && wtr.status == WorkRemainingStatus.Active,
                    _WebApiContext.AppContext);
                account.MyTaskOwnedCount = myTaskOwnedCount;
            }

            if (_FieldSelector.IsSelected(() => account.MyTaskAvailableCount) && _WebApiContext.CurrentLogonUserStub.SID == user.sid)
            {
                // The available count covers active rows with no owner snapshot where the user is
                // an approver directly, or through a team membership that has not ended
                // (leave_date null) and has MayApprove.
                int myTaskAvailableCount = _WorkerResumeQueryObject.DoQueryForCounts(
                    wtr => wtr.owner_snapshot_id == null && wtr.status == WorkRemainingStatus.Active &&
                           (wtr.cf_bp_instance_approvers.Any(iapp => iapp.cf_user_snapshot.user_id == user.user_id) ||
                            wtr.cf_bp_instance_approvers.Any(iapp =>
                                iapp.team != null && iapp.team.team_member.Any(m =>
                                    m.user_id == user.user_id && m.leave_date == null && m.member_rights.HasFlag(TeamMemberRights.MayApprove)))), _WebApiContext.AppContext);
                account.MyTaskAvailableCount = myTaskAvailableCount;
            }

            return account;
        }

        /// <summary>
        /// Converts a user entity into a UserDC, following ConvertToAccountDC step for step but
        /// without setting AccountType.
        /// </summary>
        public UserDC ConvertToDataContract(cf_users user, string draft_sort)
        {
            UserDC u = new UserDC();

            if (_FieldSelector.IsSelected(() => u.ID))
            {
                u.ID = user.user_id;
            }

            if (_FieldSelector.IsSelected(() => u.DisplayName))
            {
                var builtInUser = BuiltInUsers.GetBuiltInUser(user.user_id);
                if (builtInUser != null)
                {
                    u.DisplayName = builtInUser.GetDisplayName();
                }
                else
                {
                    u.DisplayName = user.displayname;
                }

                if (String.IsNullOrEmpty(u.DisplayName))
                {
                    u.DisplayName = user.username;
                }
            }
            else
            {
                u.DisplayName = "__NA";
            }

            u.Email = _FieldSelector.IsSelected(() => u.Email) ? user.email : "__NA";
            u.FullName = _FieldSelector.IsSelected(() => u.FullName) ? user.username : "__NA";
            u.Sid = _FieldSelector.IsSelected(() => u.Sid) ? user.sid : "__NA";

            if (_FieldSelector.IsSelected(() => u.UserType))
            {
                u.UserType = user.UserType;
            }
            if (_FieldSelector.IsSelected(() => u.IsActivated))
            {
                u.IsActivated = user.IsActivated;

            }

            // Draft handling is the same as in ConvertToAccountDC: ALL mode only, and one
            // GetDrafts call per user.
            if (_UserQueryParameters.DraftMode == QueryParameters.DraftListingMode.ALL)
            {
                DraftServices draftServices = new DraftServices(this._WebApiContext, _UserQueryParameters.DraftQueryParameters);
                var sortingMode = GetDraftSortingMode(draft_sort);
                if (sortingMode.SortDirection == SortDirection.Descending)
                {
                    u.Drafts =
                        draftServices.Get(
                            (IEnumerable<cf_submissions>)_WebApiContext.UserRepository.GetDrafts(user)
                                .OrderByDescending(sortingMode.SortKey.Compile()));
                }
                else
                {
                    u.Drafts =
                        draftServices.Get(
                            (IEnumerable<cf_submissions>)_WebApiContext.UserRepository.GetDrafts(user)
                                .OrderBy(sortingMode.SortKey.Compile()));
                }


            }

            if (_UserQueryParameters.TeamMode != QuaraZo.EntityModels.Repositories.TeamListingMode.NONE)
            {
                // do not include users in teams.
                var teamParameters = _UserQueryParameters.TeamQueryParameters;
                teamParameters.GetUserQueryParameters().UserPopulationMode =
                    QueryParameters.UserListingMode.NONE;
                TeamServices teamServices = new TeamServices(_WebApiContext, teamParameters);
                u.Teams = teamServices.Get(user, _UserQueryParameters.TeamMode);
            }

            // As in ConvertToAccountDC, the task counts are filled only for the logged-on user's
            // own record.
            if (_FieldSelector.IsSelected(() => u.MyTaskOwnedCount) && _WebApiContext.CurrentLogonUserStub.SID == user.sid)
            {
                int myTaskOwnedCount = _WorkerResumeQueryObject.DoQueryForCounts(wtr =>
                        wtr.task_owner_snapshot != null &&
                        wtr.task_owner_snapshot.user_id == user.user_id && wtr.status == WorkRemainingStatus.Active,
                    _WebApiContext.AppContext);
                u.MyTaskOwnedCount = myTaskOwnedCount;
            }

            if (_FieldSelector.IsSelected(() => u.MyTaskAvailableCount) && _WebApiContext.CurrentLogonUserStub.SID == user.sid)
            {
                int myTaskAvailableCount = _WorkerResumeQueryObject.DoQueryForCounts(
                    wtr => wtr.owner_snapshot_id == null && wtr.status == WorkRemainingStatus.Active &&
                           (wtr.cf_bp_instance_approvers.Any(iapp => iapp.cf_user_snapshot.user_id == user.user_id) ||
                            wtr.cf_bp_instance_approvers.Any(iapp =>
                                iapp.team != null && iapp.team.team_member.Any(m =>
                                    m.user_id == user.user_id && m.leave_date == null && m.member_rights.HasFlag(TeamMemberRights.MayApprove)))), _WebApiContext.AppContext);
                u.MyTaskAvailableCount = myTaskAvailableCount;
            }

            return u;
        }

        /// <summary>
        /// Converts a user snapshot into a UserDC, caching the result by snapshot.
        /// </summary>
        public virtual UserDC ConvertToDataContract(cf_user_snapshot user, string draft_sort = null)
        {
            // A snapshot already converted on this instance returns the stored UserDC. That object
            // is shared, so changing it changes every earlier result.
            if (this._dcStore.ContainsKey(user))
            {
                return this._dcStore[user];
            }

            UserDC u = new UserDC();

            // Determine what fields need to be present, set the values accordingly
            if (_FieldSelector.IsSelected(() => u.ID))
            {
                // A snapshot with no user_id gets ID 0 and skips the built-in user lookup.
                u.ID = user.user_id.GetValueOrDefault();
            }

            if (_FieldSelector.IsSelected(() => u.DisplayName))
            {
                var builtInUser = user.user_id.HasValue ? BuiltInUsers.GetBuiltInUser(user.user_id.Value) : null;
                if (builtInUser != null)
                {
                    u.DisplayName = builtInUser.GetDisplayName();
                }
                else
                {
                    u.DisplayName = user.displayname;
                }

                if (String.IsNullOrEmpty(u.DisplayName))
                {
                    u.DisplayName = user.username;
                }
            }
            else
            {
                u.DisplayName = "__NA";
            }

            // This path fills only identity and name fields plus teams. UserType, IsActivated,
            // drafts and task counts are never set here.
            u.Email = _FieldSelector.IsSelected(() => u.Email) ? user.email : "__NA";
            u.FullName = _FieldSelector.IsSelected(() => u.FullName) ? user.username : "__NA";
            u.Sid = _FieldSelector.IsSelected(() => u.Sid) ? user.sid : "__NA";

            if (_UserQueryParameters.TeamMode != QuaraZo.EntityModels.Repositories.TeamListingMode.NONE)
            {
                // do not include users in teams.
                var teamParameters = _UserQueryParameters.TeamQueryParameters;
                teamParameters.GetUserQueryParameters().UserPopulationMode =
                    QueryParameters.UserListingMode.NONE;
                TeamServices teamServices = new TeamServices(_WebApiContext, teamParameters);
                // Teams come from the snapshot's cf_users navigation, which is the live user
                // record.
                u.Teams = teamServices.Get(user.cf_users, _UserQueryParameters.TeamMode);
            }

            // The result is stored after it is built, so a later call with the same snapshot skips
            // all of the work above, including the team query.
            this._dcStore.Add(user, u);
            return u;
        }

        #region UserQueryService specific functions.
        public virtual QuerySortParameter<cf_form_submissions, dynamic> GetDraftSortingMode(string sortingStr)
        {
            // Null and any unknown string fall to the default case, the same as "datecr_des":
            // newest draft first.
            switch (sortingStr)
            {
                case "datecr_des":
                default:
                    // default is descending by draft creation date
                    return new QuerySortParameter<cf_form_submissions,dynamic>()
                    {
                        SortKey = s => s.date_created,
                        SortDirection = SortDirection.Descending
                    };
                case "datecr_asc":
                    return new QuerySortParameter<cf_form_submissions,dynamic>()
                    {
                        SortKey = s => s.date_created,
                        SortDirection = SortDirection.Ascending
                    };
            }
        }
        #endregion

        #region Converting from query object to internal DC information.

        /// <summary>
        /// Projects groups in memory into role rows. RoleId is 5 whenever isParticipant is true;
        /// otherwise it is the role of the first tenant mapping, or 0 when that mapping has no
        /// role.
        /// </summary>
        private List<cf_v_user_group_in_role> GroupQueryToInternalDC(IEnumerable<cf_usergroups> allGroups, bool isParticipant)
        {
            List<cf_v_user_group_in_role> listToReturn =
                allGroups.Select<cf_usergroups, cf_v_user_group_in_role>(
                    delegate (cf_usergroups g)
                    {
                        return new cf_v_user_group_in_role
                        {
                            UniqueId = g.cf_tenant_group_mapping.FirstOrDefault().tenant_group_id,
                            Id = g.group_id,
                            Name = g.full_group_name,
                            IsGroup = true,
                            IsWinAccount = g.group_type == "W",
                            IsParticipant = isParticipant,
                            RoleId = isParticipant ? 5 : g.cf_tenant_group_mapping.FirstOrDefault().cf_roles == null ? 0 : g.cf_tenant_group_mapping.FirstOrDefault().cf_roles.role_id,
                            Sid = g.sid,
                            RDN = g.friendly_name ?? "",
                            IsActivated = g.is_activated == 1,
                            CanBeDelete = false,
                        };
                    }
                ).ToList();

            return listToReturn;
        }

        /// <summary>
        /// Users are projected the same way. IsWinAccount covers both the WorkerAccount and
        /// WindowsUser types, and RDN falls back to "" when displayname is null.
        /// </summary>
        private List<cf_v_user_group_in_role> UserQueryToInternalDC(IEnumerable<cf_users> allUsers, bool isParticipant)
        {
            List<cf_v_user_group_in_role> listToReturn =
                allUsers.Select<cf_users, cf_v_user_group_in_role>(
                    delegate (cf_users u)
                    {
                        return new cf_v_user_group_in_role
                        {
                            UniqueId = u.cf_tenant_user_mapping.FirstOrDefault().cf_tenant_user_id,
                            Id = u.user_id,
                            Name = u.username,
                            IsGroup = false,
                            IsWinAccount = u.user_type == UserType.WorkerAccount || u.user_type == UserType.WindowsUser,
                            IsParticipant = isParticipant,
                            RoleId = isParticipant ? 5 : u.cf_tenant_user_mapping.FirstOrDefault().cf_roles == null ? 0 : u.cf_tenant_user_mapping.FirstOrDefault().cf_roles.role_id,
                            Sid = u.sid,
                            RDN = u.displayname ?? "",
                            IsActivated = u.is_activated == 1,
                            Email = u.email,
                            Password = u.password,
                            // users with user type == Participant(3), we should be able to delete
                            CanBeDelete = u.user_type == UserType.nonWindowsParticipantAccount,
                        };
                    }
                ).ToList();

            return listToReturn;
        }

        #endregion

        /// <summary>
        /// Builds the user predicate shared by the list queries.
        /// </summary>
        private Expression<Func<cf_users, bool>> GetBasicWhereClause(string nameFilter, string userTypeFilter, string teamFilter, List<string> idFilter = null, List<string> excludeIds = null,
            bool isExactSearch = false, bool isFuzzySearch = true)
        {
            var lfIdent = LfFormsRoles.Current.GetObnevioIdentity();
            // The base predicate requires a positive user_id, a tenant mapping for the requester's
            // TenantId, and an activated account. lfIdent is captured in the expression.
            Expression<Func<cf_users, bool>> whereClause = u => u.user_id > 0 &&
                       u.cf_tenant_user_mapping.Any(t => t.tenant_id == lfIdent.TenantId) &&
                       u.is_activated != 0;

            // filter by name
            if (!String.IsNullOrEmpty(nameFilter))
            {
                // The modes are tested in the order fuzzy, exact, prefix, so isExactSearch matters
                // only when isFuzzySearch is false. Only exact mode also compares the e-mail.
                if (isFuzzySearch)
                {
                    whereClause = whereClause.And(i => i.username.Contains(nameFilter) || i.displayname.Contains(nameFilter));
                }
                else if (isExactSearch)
                {
                    whereClause = whereClause.And(i => i.username == nameFilter || i.displayname == nameFilter || i.email == nameFilter);
                }
                else
                {
                    whereClause = whereClause.And(i => i.username.StartsWith(nameFilter) || i.displayname.StartsWith(nameFilter));
                }
            }

            if (!String.IsNullOrEmpty(userTypeFilter))
            {
                // Numeric user types separated by commas. Entries that Int32.TryParse rejects are
                // dropped, so "1,x,3" keeps 1 and 3. If none parse, the list is empty and no user
                // matches.
                var filter = userTypeFilter.Split(',');
                List<int> tfs = new List<int>();
                foreach (var f in filter)
                {
                    int _val;
                    bool success = Int32.TryParse(f, out _val);
                    if (success)
                    {
                        tfs.Add(_val);
                    }
                }
                whereClause = whereClause.And(i => tfs.Contains((int)i.user_type));
            }

            // An empty or null id list adds no condition.
            if (idFilter != null && idFilter.Count() != 0)
            {
                whereClause = whereClause.And(i => idFilter.Contains(i.sid));
            }

            // Exclusions are ANDed on, so a SID in both idFilter and excludeIds is left out.
            if (excludeIds != null && excludeIds.Count() != 0)
            {
                whereClause = whereClause.And(i => !excludeIds.Contains(i.sid));
            }

            if (!String.IsNullOrEmpty(teamFilter))
            {
                // Team IDs are parsed like the type list. A user passes with any current
                // membership (leave_date null) in one of them, and a filter such as "abc" matches
                // no one.
                var tokens = teamFilter.Split(',');
                List<int> teamIds = new List<int>();
                foreach (var t in tokens)
                {
                    int _val;
                    bool success = Int32.TryParse(t, out _val);
                    if (success)
                    {
                        teamIds.Add(_val);
                    }
                }

                whereClause = whereClause.And(u => u.team_member.Any(tm => teamIds.Contains(tm.team_id) && tm.leave_date == null));
            }

            return whereClause;
        }

        /// <summary>
        /// Returns a page of users through DoViewQuery. recordQueriedCount is used as the limit and
        /// recordSkippedCount as the offset.
        /// </summary>
        private IEnumerable<cf_users> GetViewListQuery(int recordQueriedCount, int recordSkippedCount, string sortby,
            string nameFilter, string userTypeFilter, string teamFilter, List<string> idFilter = null, List<string> excludeIds = null)
        {
            // Relies on the GetBasicWhereClause defaults: fuzzy name matching and no exact search.
            var userPred = GetBasicWhereClause(nameFilter, userTypeFilter, teamFilter, idFilter, excludeIds);
            dynamic sortingMode = GetUserSortingMode(sortby);
            return _UserQueryObject.DoViewQuery(userPred, sortingMode.SortKey, sortingMode.SortDirection, sortingMode.SortKey, sortingMode.SortDirection, recordQueriedCount, recordSkippedCount, null, _WebApiContext.AppContext);
        }

        /// <summary>
        /// Maps a sort string to a group sort key and direction.
        /// </summary>
        private IQuerySortParameter GetGroupSortingMode(string sortingStr)
        {
            // Null or unknown strings, including user-only keys such as "email_asc", fall to
            // ascending display name.
            switch (sortingStr)
            {
                // The display name is friendly_name unless it is null or blank after trimming, in
                // which case it is full_group_name. For example, a friendly name of "  " sorts by
                // the full name.
                case "displayname_des":
                    // descending by display name
                    return new QuerySortParameter<cf_usergroups,string>()
                    {
                        SortKey = t => t.friendly_name != null && t.friendly_name.Trim() != String.Empty ? t.friendly_name : t.full_group_name,
                        SortDirection = SortDirection.Descending
                    };
                case "displayname_asc":
                // ascending by display name
                default:
                    return new QuerySortParameter<cf_usergroups, string>()
                    {
                        SortKey = t => t.friendly_name != null && t.friendly_name.Trim() != String.Empty ? t.friendly_name : t.full_group_name,
                        SortDirection = SortDirection.Ascending
                    };
                case "name_des":
                    // descending by group name
                    return new QuerySortParameter<cf_usergroups, string>()
                    {
                        SortKey = t => t.full_group_name,
                        SortDirection = SortDirection.Descending
                    };
                case "name_asc":
                    // ascending by group name
                    return new QuerySortParameter<cf_usergroups, string>()
                    {
                        SortKey = t => t.full_group_name,
                        SortDirection = SortDirection.Ascending
                    };
            }
        }

        /// <summary>
        /// Maps a sort string to a user sort key and direction.
        /// </summary>
        private IQuerySortParameter GetUserSortingMode(string sortingStr)
        {
            // Six strings are recognised. Null and anything else sort ascending by display name,
            // which is displayname unless it is null or blank, in which case it is username.
            switch (sortingStr)
            {
                case "displayname_des":
                    // descending by display name
                    return new QuerySortParameter<cf_users, string>()
                    {
                        SortKey = t => t.displayname != null && t.displayname.Trim() != String.Empty ? t.displayname : t.username,
                        SortDirection = SortDirection.Descending
                    };
                case "displayname_asc":
                // ascending by display name
                default:
                    return new QuerySortParameter<cf_users, string>()
                    {
                        SortKey = t => t.displayname != null && t.displayname.Trim() != String.Empty ? t.displayname : t.username,
                        SortDirection = SortDirection.Ascending
                    };
                case "name_des":
                    // descending by username
                    return new QuerySortParameter<cf_users, string>()
                    {
                        SortKey = t => t.username,
                        SortDirection = SortDirection.Descending
                    };
                case "name_asc":
                    // ascending by username
                    return new QuerySortParameter<cf_users, string>()
                    {
                        SortKey = t => t.username,
                        SortDirection = SortDirection.Ascending
                    };
                // Email sorting uses the raw column, so null e-mails sort wherever the query
                // provider places nulls.
                case "email_des":
                    // descending by user email
                    return new QuerySortParameter<cf_users, string>()
                    {
                        SortKey = t => t.email,
                        SortDirection = SortDirection.Descending
                    };
                case "email_asc":
                    // ascending by user email
                    return new QuerySortParameter<cf_users, string>()
                    {
                        SortKey = t => t.email,
                        SortDirection = SortDirection.Ascending
                    };
            }
        }

        #region Converting from query object to internal DC information.

        /// <summary>
        /// Unlike GroupQueryToInternalDC, this stays an IQueryable projection, so nothing runs
        /// until the callers call Count or ToList.
        /// </summary>
        private IQueryable<cf_v_user_group_in_role> NewGroupQueryToInternalDC(IQueryable<cf_usergroups> allGroups, bool isParticipant)
        {
            // For groups, CanBeDelete holds when the type is not "A" and the group is not
            // activated (is_activated not 1). Email and Password are set to "", so both
            // projections set the same members before the callers concatenate them.
            return allGroups.Select(
                            g => new cf_v_user_group_in_role
                            {
                                UniqueId = g.cf_tenant_group_mapping.FirstOrDefault().tenant_group_id,
                                Id = g.group_id,
                                Name = g.full_group_name,
                                IsGroup = true,
                                IsWinAccount = g.group_type == "W",
                                IsLDAP = g.group_type == "A",
                                IsParticipant = isParticipant,
                                RoleId = isParticipant ? 5 : g.cf_tenant_group_mapping.FirstOrDefault().cf_roles == null ? 0 : g.cf_tenant_group_mapping.FirstOrDefault().cf_roles.role_id,
                                Sid = g.sid,
                                RDN = g.friendly_name ?? "",
                                IsActivated = g.is_activated == 1,
                                Email = "",
                                Password = "",
                                CanBeDelete = (g.group_type != "A") && (g.is_activated != 1),
                            }
                        );
        }

        /// <summary>
        /// Projects users into role rows inside the query. IsLDAP marks LdapParticipant users.
        /// </summary>
        private IQueryable<cf_v_user_group_in_role> NewUserQueryToInternalDC(IQueryable<cf_users> allUsers, bool isParticipant)
        {
            // CanBeDelete holds in three cases: any nonWindowsParticipantAccount, an
            // LdapParticipant with no distinguished_name, or any other type with is_activated 0.
            // For example, a deactivated WindowsUser is deletable and an activated one is not.
            return allUsers.Select(
                            u => new cf_v_user_group_in_role
                            {
                                UniqueId = u.cf_tenant_user_mapping.FirstOrDefault().cf_tenant_user_id,
                                Id = u.user_id,
                                Name = u.username,
                                IsGroup = false,
                                IsWinAccount = (u.user_type == UserType.WorkerAccount) || (u.user_type == UserType.WindowsUser),
                                IsLDAP = u.user_type == UserType.LdapParticipant,
                                IsParticipant = isParticipant,
                                RoleId = isParticipant ? 5 : u.cf_tenant_user_mapping.FirstOrDefault().cf_roles == null ? 0 : u.cf_tenant_user_mapping.FirstOrDefault().cf_roles.role_id,
                                Sid = u.sid,
                                RDN = u.displayname ?? "",
                                IsActivated = u.is_activated == 1,
                                Email = u.email,
                                Password = u.password,
                                CanBeDelete = (u.user_type == UserType.nonWindowsParticipantAccount) ||
                                    ((u.user_type == UserType.LdapParticipant) && (u.distinguished_name == null)) ||
                                    ((u.user_type != UserType.LdapParticipant) && (u.is_activated == 0)),
                            }
                        );
        }

        /// <summary>
        /// The role rank below gives RoleId 3 the rank 5, which places it before RoleId 5 in
        /// role_asc. Any unlisted RoleId gets rank 7 and sorts after every listed one.
        /// </summary>
        private IQueryable<cf_v_user_group_in_role> NewGetSort(IQueryable<cf_v_user_group_in_role> allAccounts, string sort, bool isParticipant)
        {
            //RoleId == 0    -1 ("n/a")
            //RoleId == 1    0 ("Forms Administrator")
            //RoleId == 4    1 ("Forms Process Implementers")
            //RoleId == 7    2 ("Forms Participant")
            //RoleId == 2    3 ("Forms Designers")
            //RoleId == 6    4 ("Forms Participant Only")
            //RoleId == 3    5 ("Non-Windows Participants")
            //RoleId == 5    6 ("Everyone")

            //other roles sort last
            Expression<Func<cf_v_user_group_in_role, int>> order =
                a => a.RoleId == 0 ? -1 :
                    a.RoleId == 1 ? 0 :
                    a.RoleId == 4 ? 1 :
                    a.RoleId == 7 ? 2 :
                    a.RoleId == 2 ? 3 :
                    a.RoleId == 6 ? 4 :
                    a.RoleId == 3 ? 5 :
                    a.RoleId == 5 ? 6 : 7;
            // Null or unknown sort strings leave the order as it came in. Name and displayname
            // sorts break ties by Id in the same direction; the other sorts break ties by display
            // text, ascending.
            switch (sort)
            {
                case "name_asc":
                    allAccounts = allAccounts.OrderBy(a => a.Name).ThenBy(a => a.Id);
                    break;
                case "name_des":
                    allAccounts = allAccounts.OrderByDescending(a => a.Name).ThenByDescending(a => a.Id);
                    break;
                case "displayname_asc":
                    // Display text is RDN unless it is "", in which case it is Name. The
                    // projections turn a null display name into "", so this also covers null.
                    allAccounts = allAccounts.OrderBy(a => (a.RDN == "") ? a.Name : a.RDN).ThenBy(a => a.Id);
                    break;
                case "displayname_des":
                    allAccounts = allAccounts.OrderByDescending(a => (a.RDN == "") ? a.Name : a.RDN).ThenByDescending(a => a.Id);
                    break;
                case "type_asc":
                    // false sorts before true, so type_asc lists users before groups.
                    allAccounts = allAccounts.OrderBy(a => a.IsGroup).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN);
                    break;
                case "type_des":
                    allAccounts = allAccounts.OrderByDescending(a => a.IsGroup).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN);
                    break;
                case "role_asc":
                    allAccounts = allAccounts.OrderBy(order).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN);
                    break;
                case "role_des":
                    allAccounts = allAccounts.OrderByDescending(order).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN);
                    break;
                case "license_asc":
                    // license_asc lists deactivated accounts first, then users before groups
                    // within each, then orders by display text.
                    allAccounts = allAccounts.OrderBy(a => a.IsActivated).ThenBy(a => a.IsGroup).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN);
                    break;
                case "license_des":
                    allAccounts = allAccounts.OrderByDescending(a => a.IsActivated).ThenByDescending(a => a.IsGroup).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN);
                    break;
                case "status_asc":
                    // Participants sort on CanBeDelete. Named accounts sort on IsActivated with
                    // the direction inverted, so status_asc lists activated accounts first.
                    allAccounts = isParticipant ? allAccounts.OrderBy(a => a.CanBeDelete).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN) : allAccounts.OrderByDescending(a => a.IsActivated).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN);
                    break;
                case "status_des":
                    allAccounts = isParticipant ? allAccounts.OrderByDescending(a => a.CanBeDelete).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN) : allAccounts.OrderBy(a => a.IsActivated).ThenBy(a => (a.RDN == "") ? a.Name : a.RDN);
                    break;
            }

            return allAccounts;
        }

        /// <summary>
        /// Turns the include list into a predicate on whether a row is a group.
        /// </summary>
        private Expression<Func<cf_v_user_group_in_role, bool>> NewGetIncludeQuery(string include)
        {
            // Tokens are trimmed, so "user, group" selects both. The comparison is exact and
            // case-sensitive, so "User" selects nothing.
            var includes = include.Split(',');
            if (includes.Any((i) => { return i.Trim() == "user"; }))
            {
                if (includes.Any((i) => { return i.Trim() == "group"; }))
                {
                    return a => true;
                }
            }

            if (includes.Any((i) => { return i.Trim() == "user"; }))
            {
                return a => a.IsGroup == false;
            }

            if (includes.Any((i) => { return i.Trim() == "group"; }))
            {
                return a => a.IsGroup == true;
            }

            // With no recognised token the predicate keeps nothing, so TotalAccounts becomes 0.
            return a => false;
        }

        /// <summary>
        /// Clamps a negative offset to 0. When the offset is past the end and limit is positive, it
        /// moves the offset back by whole pages.
        /// </summary>
        private int autoCorrectOffset(int offset, int totalCount, int limit)
        {
            if (offset < 0)
            {
                return 0;
            }

            if ((offset >= totalCount) && (limit > 0))
            {
                // Example: offset 50, total 23, limit 10 gives (23/10 - 1) * 10 = 10. A total of 5
                // with limit 10 gives -10, which is clamped to 0. With limit 0 or less, an offset
                // past the end is kept and the page is empty.
                int newOffset = ((totalCount / limit) - 1) * limit;
                return newOffset >= 0 ? newOffset : 0;
            }

            return offset;
        }

        /// <summary>
        /// Pages the named accounts, both groups and users mapped to tenant 0, as one sorted and
        /// filtered list with its total.
        /// </summary>
        public virtual UserGroupInternalDC NewGetPagedNamedAccounts(string filter, string sort, int offset, int limit, string include)
        {
            UserGroupInternalDC returnDC = new UserGroupInternalDC();

            // Keeps groups whose type is not "A", that have at least one tenant mapping whose
            // first entry has tenant_id 0, and whose full or friendly name contains filter.
            Expression<Func<cf_usergroups, bool>> gfilter = (group =>
                                                                     (group.group_type != "A" &&
                                                                     group.cf_tenant_group_mapping.Count > 0 &&
                                                                     group.cf_tenant_group_mapping.FirstOrDefault().tenant_id == 0 &&
                                                                     (group.full_group_name.Contains(filter) || group.friendly_name.Contains(filter)))
                                                                    );

            var groupQuery = _WebApiContext.AppContext.GetEntityContext().cf_usergroups.Where(gfilter);

            var allAccounts = NewGroupQueryToInternalDC(groupQuery, false);


            // Keeps users of six types under the same tenant and name conditions. The participant
            // types are left to NewGetPagedParticipants.
            Expression<Func<cf_users, bool>> usfilter = (user =>
                                                                     (
                                                                     (user.user_type == UserType.nonWindowsContributorAccount ||
                                                                     user.user_type == UserType.WindowsUser ||
                                                                     user.user_type == UserType.LdapUser ||
                                                                     user.user_type == UserType.WorkerAccount ||
                                                                     user.user_type == UserType.BuiltinClientAccount ||
                                                                     user.user_type == UserType.Service
                                                                     ) &&
                                                                     user.cf_tenant_user_mapping.Count > 0 &&
                                                                     user.cf_tenant_user_mapping.FirstOrDefault().tenant_id == 0 &&
                                                                     (user.username.Contains(filter) || user.displayname.Contains(filter)))
                                                                    );
            var userQuery = _WebApiContext.AppContext.GetEntityContext().cf_users.Where(usfilter);

            // Groups come first in the concatenation, but any recognised sort replaces that order.
            allAccounts = allAccounts.Concat(NewUserQueryToInternalDC(userQuery, false));


            // Sorting is applied before the include filter, and Where keeps the sorted order.
            allAccounts = NewGetSort(allAccounts, sort, false);
            allAccounts = allAccounts.Where(NewGetIncludeQuery(include));

            // TotalAccounts counts the sorted, filtered set before paging and is then used to
            // correct the offset.
            returnDC.TotalAccounts = allAccounts.Count();

            offset = autoCorrectOffset(offset, returnDC.TotalAccounts, limit);
            allAccounts = allAccounts.Skip(offset);
            // A limit of 0 or less returns every account from the corrected offset on.
            if (limit > 0)
            {
                allAccounts = allAccounts.Take(limit);
            }

            returnDC.Accounts = allAccounts.ToList();

            return returnDC;
        }


        /// <summary>
        /// Pages the participant accounts the same way and also reports how many participant users
        /// are activated.
        /// </summary>
        public virtual UserGroupInternalDC NewGetPagedParticipants(string filter, string sort, int offset, int limit, string include)
        {
            UserGroupInternalDC returnDC = new UserGroupInternalDC();

            // Participant groups are those of type "A", under the same tenant-0 and name
            // conditions.
            Expression<Func<cf_usergroups, bool>> gfilter = (group =>
                                                                     group.group_type == "A" &&
                                                                     group.cf_tenant_group_mapping.Count > 0 &&
                                                                     group.cf_tenant_group_mapping.FirstOrDefault().tenant_id == 0 &&
                                                                     (group.full_group_name.Contains(filter) || group.friendly_name.Contains(filter))
                                                                    );

            var groupQuery = _WebApiContext.AppContext.GetEntityContext().cf_usergroups.Where(gfilter);

            var allParticipants = NewGroupQueryToInternalDC(groupQuery, true);


            // Participant users are the three participant types in tenant 0. Their name filter is
            // added only after the activated count.
            Expression<Func<cf_users, bool>> usfilter = (user =>
                                                                     (
                                                                     (user.user_type == UserType.nonWindowsParticipantAccount ||
                                                                     user.user_type == UserType.LdapParticipant ||
                                                                     user.user_type == UserType.LdapPublicAccountAccess
                                                                     ) &&
                                                                     user.cf_tenant_user_mapping.Count > 0 &&
                                                                     user.cf_tenant_user_mapping.FirstOrDefault().tenant_id == 0)
                                                                    );
            var userQuery = _WebApiContext.AppContext.GetEntityContext().cf_users.Where(usfilter);
            // ActivatedParticipants counts activated participant users before the name filter, so
            // it does not change with filter and includes no groups.
            returnDC.ActivatedParticipants = userQuery.Where(u => u.is_activated == 1).Count();

            userQuery = userQuery.Where(user => user.username.Contains(filter) || user.displayname.Contains(filter));

            allParticipants = allParticipants.Concat(NewUserQueryToInternalDC(userQuery, true));


            // With isParticipant true, status sorting uses CanBeDelete and every row has RoleId 5,
            // so role sorting leaves all rows tied except for the display text.
            allParticipants = NewGetSort(allParticipants, sort, true);
            allParticipants = allParticipants.Where(NewGetIncludeQuery(include));

            returnDC.TotalAccounts = allParticipants.Count();

            offset = autoCorrectOffset(offset, returnDC.TotalAccounts, limit);
            allParticipants = allParticipants.Skip(offset);
            if (limit > 0)
            {
                allParticipants = allParticipants.Take(limit);
            }

            returnDC.Accounts = allParticipants.ToList();

            return returnDC;
        }


        #endregion

        /// <summary>
        /// Turns an id from a request into a SID.
        /// </summary>
        public virtual string TryParseSid(string id)
        {
            string convertedSid = id;
            // "myself", in any letter case, maps to the logged-on user's SID.
            if (String.Equals(id, "myself", StringComparison.InvariantCultureIgnoreCase))
            {
                convertedSid = _WebApiContext.CurrentLogonUserStub.SID;
            }
            else
            {
                int _val;
                // A string that Int32.TryParse accepts is treated as a user_id and replaced by
                // that user's SID from the repository, so "42" becomes the SID of user 42. Any
                // other string is returned as it is.
                bool isValid = Int32.TryParse(id, out _val);
                if (isValid)
                {
                    convertedSid = _WebApiContext.UserRepository.GetSIDByUserId(_val);
                }
            }
            return convertedSid;
        }
    }
}
