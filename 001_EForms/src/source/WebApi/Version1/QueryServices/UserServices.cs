/*
 * Builds API results for users and accounts: one user's data contract with field selection and,
 * when asked for, that user's sorted drafts; and paged, filtered, sorted lists of named accounts
 * or participants that merge groups and users into one row shape. The constructor parses the query
 * strings into a UserQueryParameters object, and the field selector is that same object cast to
 * IFieldsSelector. Get sets the repository field that ConvertToDataContract's draft branch reads,
 * so Get must run first whenever drafts are requested. The paged methods compose one deferred
 * query in a fixed order: filter groups and users, project both, concatenate, sort, filter by
 * include, count, correct the offset, skip and take.
 */
#region Using Directives

using E_Forms.WebApi.Version1.DataContract;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Linq;
using System.Linq.Expressions;

#endregion

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Instances keep state set by the constructor and by Get, so the result of
    /// ConvertToDataContract depends on which of them has already run on the same instance.
    /// </summary>
    public class UserServices : IApiQueryServices
    {
        #region Properties

        /// <summary>
        /// Query Parameters that administrator sent.
        /// </summary>
        private IUserQueryParameters _UserQueryParameters;
        /// <summary>
        /// Assigned only in Get; ConvertToDataContract reads it when drafts are requested, so it
        /// must already be set by then.
        /// </summary>
        IUserRepository _UserRepository;
        IFieldsSelector _fieldSelector;

        /// <summary>
        /// <see cref="E_Forms.WebApi.Version1.QueryServices.UserServices._FieldSelector"/>.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            // UserQueryParameters must implement IFieldsSelector; otherwise the as cast yields
            // null, the field stays null and is cast again on every read, and the IsSelected calls
            // in ConvertToDataContract have no selector to call.
            get
            {
                if (_fieldSelector == null)
                {
                    if (_UserQueryParameters != null)
                    {
                        _fieldSelector = _UserQueryParameters as IFieldsSelector;
                    }
                }
                return _fieldSelector;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// <see cref="E_Forms.WebApi.Version1.QueryServices.UserServices"/>.
        /// </summary>
        private UserServices() { }

        /// <summary>
        /// Pass in Query parameters that administrator sent to E-form.
        /// </summary>
        /// <param name="user_fields">
        /// Fields required.
        /// </param>
        /// <param name="draft_fields">
        /// Draft-related fields required.
        /// </param>
        public UserServices(string mode, string user_fields,
                                string draftMode, string draft_fields)
        {
            _UserQueryParameters = new UserQueryParameters(mode, user_fields, draftMode, draft_fields);
        }
        #endregion

        #region DataContract Retrieval Methods

        /// <summary>
        /// Get UserDC from user's sid.
        /// </summary>
        /// <param name="webApiContext">
        /// Web API context holding the entity framework context.
        /// </param>
        /// <param name="sid">
        /// Sid of the user.
        /// </param>
        /// <returns>
        /// UserDC with fields required populated.
        /// </returns>
        public UserDC Get(IWebApiContext webApiContext, string sid, string draft_sort)
        {
            // The repository is stored in a field rather than a local so that
            // ConvertToDataContract can reuse it to load the user's drafts.
            IEntityContext emodel = webApiContext.AppContext;
            _UserRepository = new UserRepository(emodel);
            return ConvertToDataContract(webApiContext, _UserRepository.GetUserBySID(sid), draft_sort);
        }

        /// <summary>
        /// Converts the user entity to a UserDC with the required fields populated.
        /// </summary>
        public UserDC ConvertToDataContract(IWebApiContext webApiContext, cf_users user, string draft_sort)
        {
            UserDC _User = new UserDC();
            // ID is an int and cannot hold the "__NA" marker, so when it is not selected it keeps
            // its default value.
            if (_FieldSelector.IsSelected<int>(() => _User.ID))
            {
                _User.ID = user.user_id;
            }
            // Unselected string fields receive the "__NA" marker instead of null; FullName is
            // taken from username, not from a full-name column.
            _User.DisplayName = _FieldSelector.IsSelected<string>(() => _User.DisplayName) ? user.displayname : "__NA";
            _User.Email = _FieldSelector.IsSelected<string>(() => _User.Email) ? user.email : "__NA";
            _User.FullName = _FieldSelector.IsSelected<string>(() => _User.FullName) ? user.username : "__NA";
            _User.Sid = _FieldSelector.IsSelected<string>(() => _User.Sid) ? user.sid : "__NA";

            //Get all the drafts of the user
            if (_UserQueryParameters.DraftQueryParameters.DraftPopulationMode == DraftListingMode.ALL)
            {
                    // Drafts are loaded only in the ALL population mode; in any other mode Drafts
                    // stays unset. DraftServices receives the same draft parameters that the
                    // constructor parsed.
                    DraftServices _DraftServices =
                        new DraftServices(_UserQueryParameters.DraftQueryParameters);

                    QuerySortParameter<cf_form_submissions, object> sortingMode =
                        GetSortingMode(draft_sort);

                    // Compile turns the sort expression into a delegate, so OrderBy and
                    // OrderByDescending here bind to the LINQ to Objects overloads and sort in
                    // memory after the drafts are fetched.
                    if (sortingMode.SortDirection == SortDirection.DESC)
                    {
                        _User.Drafts = _DraftServices.Get(webApiContext, _UserRepository.GetDrafts(user).
                            OrderByDescending(sortingMode.SortKey.Compile()));
                    }
                    else
                    {
                        _User.Drafts = _DraftServices.Get(webApiContext, _UserRepository.GetDrafts(user).
                            OrderBy(sortingMode.SortKey.Compile()));
                    }
            }
            return _User;
        }

        /// <summary>
        /// Maps the draft sort string to a key and a direction. Only "datecr_asc" gives ascending
        /// date_created; null, "datecr_des" and any unknown string such as "foo" all fall to
        /// descending date_created.
        /// </summary>
        public virtual QuerySortParameter<cf_form_submissions, object> GetSortingMode(string sortingStr)
        {
            //-- Convert Sorting URI to query string
            switch (sortingStr)
            {
                case null:
                case "datecr_des":
                default:
                    return new QuerySortParameter<cf_form_submissions, object>
                    {
                        SortKey = s => s.date_created,
                        SortDirection = SortDirection.DESC
                    };
                case "datecr_asc":
                    return new QuerySortParameter<cf_form_submissions, object>
                    {
                        SortKey = s => s.date_created,
                        SortDirection = SortDirection.ASC
                    };
            }
        }

        /// <summary>
        /// Projects groups into the shared row type. UniqueId and the role come from the first
        /// tenant group mapping; participants always get RoleId 5, and other groups get the mapped
        /// role_id, or 0 when the mapping has no role. Email and Password are empty, and
        /// CanBeDelete is false for every group.
        /// </summary>
        private IQueryable<cf_v_user_group_in_role> NewGroupQueryToInternalDC(IQueryable<cf_usergroups> allGroups,
                                                bool isParticipant)
        {
            return allGroups.
                    Select(g => new cf_v_user_group_in_role
                    {
                        UniqueId =  g.cf_tenant_group_mapping.FirstOrDefault().tenant_group_id,
                        //-- since windows accounts are synced to a different table, the ID will
                        //-- never be the same as they will be uniques to each table.
                        Id = g.group_id,
                        Name = g.full_group_name,
                        IsGroup = true,
                        IsWinAccount = g.group_type == "W",
                        IsParticipant = isParticipant,
                        RoleId = isParticipant ? 5 : (g.cf_tenant_group_mapping.FirstOrDefault().cf_roles!=null ? g.cf_tenant_group_mapping.FirstOrDefault().cf_roles.role_id : 0),
                        Sid = g.sid,
                        RDN = g.friendly_name ?? "",
                        IsActivated = g.is_activated == 1,
                        Email = "",
                        Password = "",
                        CanBeDelete = false
                    });
        }

        /// <summary>
        /// Projects users into the same row type as the group helper. Both helpers set the same
        /// properties in the same order, which keeps the two projections structurally alike so
        /// Concat can merge them in one Entity Framework query; keep them aligned when editing
        /// either. A null displayname becomes "", which the sort expressions test for.
        /// </summary>
        private IQueryable<cf_v_user_group_in_role> NewUserQueryToInternalDC(IQueryable<cf_users> allUsers,
                                                    bool isParticipant)
        {
            return allUsers.
                    Select(u => new cf_v_user_group_in_role
                    {
                        UniqueId = u.cf_tenant_user_mapping.FirstOrDefault().cf_tenant_user_id,
                        //-- since windows accounts are synced to a different table, the ID will
                        //-- never be the same as they will be uniques to each table.
                        Id = u.user_id,
                        Name = u.username,
                        IsGroup = false,
                        IsWinAccount = u.is_domainaccount == 6 || u.is_domainaccount == 1,
                        IsParticipant = isParticipant,
                        RoleId = isParticipant ? 5 : (u.cf_tenant_user_mapping.FirstOrDefault().cf_roles != null ? u.cf_tenant_user_mapping.FirstOrDefault().cf_roles.role_id : 0),
                        Sid = u.sid,
                        RDN = u.displayname ?? "",
                        IsActivated = u.is_activated == 1,
                        Email = u.email,
                        Password = u.password,
                        CanBeDelete = u.is_domainaccount == 3 || (u.is_domainaccount == 4 && u.distinguished_name == null)//only local user and original supervisor can be deleted
                    });
        }

        /// <summary>
        /// Applies the ordering named by sort. Most cases tie-break on the display key, which is
        /// RDN, or Name when RDN is "". Null and unknown values fall to ascending Name.
        /// isParticipant changes only the two status cases.
        /// </summary>
        private IQueryable<cf_v_user_group_in_role> NewGetSort(IQueryable<cf_v_user_group_in_role> allAccounts,
                                                        string sort, bool isParticipant)
        {
             // Kept as an Expression so that it can be translated into the query instead of run in
             // memory. It ranks roles rather than comparing raw ids: 0 gives -1, 1 gives 0, 4
             // gives 1, 7 gives 2, 2 gives 3, 6 gives 4, 3 gives 5, 5 gives 6, and any other id
             // gives 7. So role_asc lists RoleId 0 first, then 1, 4, 7, 2, 6, 3, 5.
             Expression<Func<cf_v_user_group_in_role, int>> sortByLevelValue = a => a.RoleId == 0 ? -1 :
                                                                                    (a.RoleId == 1 ? 0 :
                                                                                    (a.RoleId == 4 ? 1 :
                                                                                    (a.RoleId == 7 ? 2 :
                                                                                    (a.RoleId == 2 ? 3 :
                                                                                    (a.RoleId == 6 ? 4 :
                                                                                    (a.RoleId == 3 ? 5 :
                                                                                    (a.RoleId == 5 ? 6 :
                                                                                    7)))))));
             switch (sort)
            {
                #region Ascending
                case "name_asc":
                    allAccounts = allAccounts.OrderBy(a => a.Name);
                    break;
                case "name_des":
                    allAccounts = allAccounts.OrderByDescending(a => a.Name);
                    break;
                case "displayname_asc":
                    allAccounts = allAccounts.OrderBy(a => a.RDN == "" ? a.Name : a.RDN);
                    break;
                case "displayname_des":
                    allAccounts = allAccounts.OrderByDescending(a => a.RDN == "" ? a.Name : a.RDN);
                    break;
                case "type_asc":
                    // false sorts before true, so users come before groups, each block in
                    // display-key order.
                    allAccounts = allAccounts.OrderBy(a => a.IsGroup).ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    break;
                case "type_des":
                    //-- the order in which you call Order By matters
                    allAccounts = allAccounts.OrderByDescending(a => a.IsGroup).ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    break;
                case "role_asc":
                    allAccounts = allAccounts.OrderBy(sortByLevelValue).ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    break;
                case "role_des":
                    allAccounts = allAccounts.OrderByDescending(sortByLevelValue).ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    break;
                case "license_asc":
                    //-- the order in which you call Order By matters
                    allAccounts = allAccounts.OrderBy(a => a.IsActivated).
                                            ThenBy(a => a.IsGroup).ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    break;
                case "license_des":
                        //-- the order in which you call Order By matters
                        allAccounts = allAccounts.OrderByDescending(a => a.IsActivated).
                                                ThenByDescending(a => a.IsGroup).ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                      break;
                case "status_asc":
                    // Participants sort by CanBeDelete, with false first for ascending; other
                    // accounts sort by IsActivated, where status_asc orders it descending, so
                    // activated rows come first.
                    if (isParticipant)
                    {
                        allAccounts = allAccounts.OrderBy(a => a.CanBeDelete).ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    } else
                    {
                        allAccounts = allAccounts.OrderByDescending(a => a.IsActivated).
                                ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    }
                    break;
                 case "status_des":
                    if (isParticipant)
                    {
                        allAccounts = allAccounts.OrderByDescending(a => a.CanBeDelete).ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    }
                    else
                    {
                        allAccounts = allAccounts.OrderBy(a => a.IsActivated).
            ThenBy(a => a.RDN == "" ? a.Name : a.RDN);
                    }
                    break;
                default:
                    //-- default sorting.
                    allAccounts = allAccounts.OrderBy(a => a.Name);
                    break;
                #endregion Ascending
            }

            return allAccounts;
        }

        /// <summary>
        /// include is a comma-separated list whose entries are trimmed and compared
        /// case-sensitively, and it must not be null because Split is called on it directly.
        /// Examples: " group , user" yields every row, "user" only users, "group" only groups, and
        /// "" or "admins" a filter that matches nothing.
        /// </summary>
        private Expression<Func<cf_v_user_group_in_role, bool>> NewGetIncludeQuery(string include)
        {
            var includes = include.Split(',');

            if (includes.Any(i => i.Trim() == "user"))
            {
                if (includes.Any(i => i.Trim() == "group"))
                {
                    return a => true;
                }
            }

            if (includes.Any(i => i.Trim() == "user"))
            {
                return a => a.IsGroup == false;
            } else if (includes.Any(i => i.Trim() == "group"))
            {
                return a => a.IsGroup == true;
            }

            return a => false;
        }

        /// <summary>
        /// Keeps the offset inside the result. A negative offset becomes 0. An offset below
        /// totalCount, or any offset when limit is zero or less, is returned unchanged. Otherwise
        /// the offset moves to ((totalCount / limit) - 1) * limit with integer division. Examples:
        /// total 30, limit 10, offset 50 gives 20; total 25, limit 10, offset 40 gives 10; total 5,
        /// limit 10, offset 8 gives -10, which becomes 0.
        /// </summary>
        private int autoCorrectOffset(int offset, int totalCount, int limit)
        {
            if (offset < 0)
            {
                //-- potentially wouldn't have to worry about the following case because
                //-- API Gateway will complain if this is the case instead of reaching the back-end.
                return 0;
            } else if (offset < totalCount || limit <=0)
            {
                return offset;
            }

            int expectedOffset = ((totalCount / limit) - 1) * limit;

            if (expectedOffset >= 0)
            {
                return expectedOffset;
            }

            return 0;
        }

        /// <summary>
        /// Named accounts are groups whose type is not "A" and users whose is_domainaccount is 0,
        /// 1, 5 or 6; in both cases the first tenant mapping must have tenant_id 0, and the name or
        /// friendly/display name must contain filter. The query runs twice, once for Count and once
        /// for ToList.
        /// </summary>
        public virtual UserGroupInternalDC NewGetPagedNamedAccounts(IWebApiContext _webApiContext,
                    string filter, string sort, int offset, int limit, string include)
        {
            var result = new UserGroupInternalDC();
            var groups = EntityModelHelper.GetEntityContext(_webApiContext.AppContext).cf_usergroups.Where
                (group => group.group_type != "A"
                    && group.cf_tenant_group_mapping.Count > 0
                    && group.cf_tenant_group_mapping.FirstOrDefault().tenant_id == 0
                    && (group.full_group_name.Contains(filter) || group.friendly_name.Contains(filter)));
            var adaptedGroups = NewGroupQueryToInternalDC(groups, false);

            var users = EntityModelHelper.GetEntityContext(_webApiContext.AppContext).cf_users.Where
                (user => ((int)user.is_domainaccount == 0 || (int)user.is_domainaccount == 1 || (int)user.is_domainaccount == 5 || (int)user.is_domainaccount == 6)
                && user.cf_tenant_user_mapping.Count > 0 && user.cf_tenant_user_mapping.FirstOrDefault().tenant_id == 0
                && (user.username.Contains(filter)||user.displayname.Contains(filter)));

            var adaptedUsers = NewUserQueryToInternalDC(users, false);
            // Concat keeps everything in one query, so sorting, include filtering and paging cover
            // groups and users together instead of each set separately.
            IQueryable<cf_v_user_group_in_role> mergedQuery = adaptedGroups.Concat(adaptedUsers);

            mergedQuery = NewGetSort(mergedQuery, sort, false);

            mergedQuery = mergedQuery.Where(NewGetIncludeQuery(include)); //-- filetered by user type
            // TotalAccounts counts the rows left after the filter and include checks but before
            // paging, so clients can compute how many pages there are.
            result.TotalAccounts = mergedQuery.Count();

            //-- Autocorrection of the offset value.
            offset = autoCorrectOffset(offset, result.TotalAccounts, limit);

            //-- skip vs offset in the query
            mergedQuery = mergedQuery.Skip(offset);
            // A limit of zero or less skips Take and returns every row from the corrected offset
            // on.
            if (limit > 0)//-- take all
            {
                mergedQuery = mergedQuery.Take(limit);
            }

            result.Accounts = mergedQuery.ToList();

            return result;
        }

        /// <summary>
        /// Participants are groups of type "A" and users whose is_domainaccount is 3, 4, 7 or 8,
        /// again limited to a first tenant mapping with tenant_id 0. All of them are projected with
        /// isParticipant true, so RoleId is always 5 and a role sort leaves the display key to
        /// decide the order.
        /// </summary>
        public virtual UserGroupInternalDC NewGetPagedParticipants(IWebApiContext _webApiContext,
            string filter, string sort, int offset, int limit, string include)
        {
            var result = new UserGroupInternalDC();
            var groups = EntityModelHelper.GetEntityContext(_webApiContext.AppContext).cf_usergroups.
                        Where(group => group.group_type == "A"
                        && group.cf_tenant_group_mapping.Count > 0
                        && group.cf_tenant_group_mapping.FirstOrDefault().tenant_id == 0
                        && (group.full_group_name.Contains(filter) || group.friendly_name.Contains(filter)));
            var adaptedGroups = NewGroupQueryToInternalDC(groups, true);

            var users = EntityModelHelper.GetEntityContext(_webApiContext.AppContext).cf_users.
                        Where(user => ((int)user.is_domainaccount == 3 || (int)user.is_domainaccount == 4 || (int)user.is_domainaccount == 7 || (int)user.is_domainaccount == 8)
                        && user.cf_tenant_user_mapping.Count > 0 && user.cf_tenant_user_mapping.FirstOrDefault().tenant_id == 0);

            // Counts activated participant users before the name filter and include are applied,
            // and leaves groups out, so this figure does not change with the search text.
            result.ActivatedParticipants = users.Where(u => u.is_activated == 1).Count();

            // The name filter is applied only after the activated count above, which is why it is
            // a separate Where here rather than part of the base query.
            var filteredUsers = users.Where(user => user.username.Contains(filter) || user.displayname.Contains(filter));

            var adaptedUsers = NewUserQueryToInternalDC(filteredUsers, true);
            IQueryable<cf_v_user_group_in_role> mergedQuery = adaptedGroups.Concat(adaptedUsers);

            //-- sorting
            mergedQuery = NewGetSort(mergedQuery, sort, true);

            // Same tail as the named-accounts method: include filter, total count, offset
            // correction, then Skip and an optional Take.
            mergedQuery = mergedQuery.Where(NewGetIncludeQuery(include)); //-- filetered by user type
            result.TotalAccounts =  mergedQuery.Count();

            //-- Autocorrection of the offset value.
            offset = autoCorrectOffset(offset, result.TotalAccounts, limit);

            //-- skip vs offset in the query
            mergedQuery = mergedQuery.Skip(offset);
            if (limit > 0)//-- take all
            {
                mergedQuery = mergedQuery.Take(limit);
            }

            result.Accounts = mergedQuery.ToList();

            return result;
        }
        #endregion
    }
}
