/*
 * Serves the dashboard list endpoint. Get builds one permission filter expression, then, depending
 * on the comma-separated include list, fetches a page of dashboards, a total count, or both,
 * through the same DashboardQueryObject. The filter limits rows to the user's tenant, to
 * non-deleted processes and to the requested process ids. When the role service returns a viewer
 * list, it also limits rows to dashboards the user may see by process role, by a direct user share
 * or by an active group share. Fetched rows pass through ConvertToDC, which fills only the fields
 * chosen by the report_fields string given to the constructor. ToggleFavorite is a separate write
 * path through the dashboard repository.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using E_Forms.Infrastructure;
using FormsSessionManager = E_Forms.Infrastructure.Security.FormsSessionManager;
using System;
using Newtonsoft.Json;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class DashboardServices : ApiQueryServices
    {
        /// <summary>
        /// Backing store for _FieldSelector; it stays null until first read, then is filled from
        /// _BaseProcessQueryParameters.
        /// </summary>
        protected IFieldsSelector _fieldSelector;
        protected IBaseProcessQueryParameters _BaseProcessQueryParameters;
        private QuaraZo.EntityModels.QueryObjects.DashboardQueryObject _DashboardQueryObject;
        private JsonSerializerSettings _JsonSerializerSettings;

        /// <summary>
        /// Casts the query parameters object to IFieldsSelector on first access and caches it;
        /// returns null if no parameters object was set.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _BaseProcessQueryParameters != null)
                {
                    _fieldSelector = (IFieldsSelector)_BaseProcessQueryParameters;
                }
                return _fieldSelector;
            }
        }

        /// <summary>
        /// report_fields is parsed once here and decides, for the life of this instance, which
        /// DashboardDC fields ConvertToDC fills.
        /// </summary>
        public DashboardServices(IWebApiContext webApiContext, string report_fields)
        {
            this._WebApiContext = webApiContext;
            this._BaseProcessQueryParameters = new BaseProcessQueryParameters(report_fields);
            this._DashboardQueryObject = new DashboardQueryObject();
            this._JsonSerializerSettings = new JsonSerializerSettings();
        }

        /// <summary>
        /// include must not be null, because it is split without a check. Names are matched
        /// case-insensitively, so "Dashboards,TOTALCOUNT" asks for both parts, and a value naming
        /// neither returns an empty response. The filter is built once and reused, so the count and
        /// the page apply the same visibility rules.
        /// </summary>
        public DashboardDCListResponse Get(string filterByDashboard, string filterByProcess, string sortBy, string thenSortBy, string include, int limit, int offset = 0)
        {

            List<string> includeProperties = include.Split(',').ToList();
            LfFormsUser currentLogonUser = this._WebApiContext.CurrentLogonUserStub;
            DashboardDCListResponse result = new DashboardDCListResponse();
            var whereCausesUserHasPermission = GetFilterCriteria(filterByProcess, currentLogonUser);
            if (includeProperties.Contains("dashboards", StringComparer.InvariantCultureIgnoreCase))
            {
                result.DashboardDCList = GetDashboards(whereCausesUserHasPermission, filterByDashboard, sortBy, thenSortBy, limit, offset, currentLogonUser.UserId);
            }
            if (includeProperties.Contains("totalCount", StringComparer.InvariantCultureIgnoreCase))
            {
                // The count ignores sorting, limit and offset but receives the same filter
                // expression and filterByDashboard value as the page query.
                result.TotalCount = _DashboardQueryObject.DoQueryForCounts(whereCausesUserHasPermission, filterByDashboard, currentLogonUser.UserId, _WebApiContext.AppContext);
            }
            return result;

        }

        /// <summary>
        /// Throws ArgumentNullException when no user is logged on, before any other step runs.
        /// </summary>
        private Expression<Func<dashboard, bool>> GetFilterCriteria(string filterByProcess, LfFormsUser currentLogonUser)
        {
            if (currentLogonUser == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }

            // Base rule: the dashboard's business process belongs to the user's tenant and is not
            // deleted; later conditions are added onto this with And.
            Expression<Func<dashboard, bool>> whereClause = (dashboard d) => currentLogonUser.TenantId == d.cf_business_processes.tenant_id
                && d.cf_business_processes.is_deleted != DataValueDeletionStates.Deleted;

            // filterByProcess will be an empty string if there are no user participatable bps
            // Do not display any dashboard if no BP_ID is requested
            // select * from dashboards where 1=0
            if (string.IsNullOrWhiteSpace(filterByProcess))
            {
                return (dashboard d) => false;
            }

            // filterByProcess is a JSON list of bpIds, or "all" for any business process
            if (!filterByProcess.Equals("all", StringComparison.InvariantCultureIgnoreCase))
            {
                // Input that is not a JSON list of integers makes the deserializer throw; for
                // example "[3,7]" keeps only dashboards of processes 3 and 7.
                List<int> deserializedFilterByProcess = JsonConvert.DeserializeObject<List<int>>(filterByProcess, _JsonSerializerSettings);

                whereClause = whereClause.And((dashboard d) => deserializedFilterByProcess.Contains(d.cf_business_processes.bp_id));
            }

            // The session is found by the authentication code of the current HTTP user, so this
            // needs an ObnevioIdentity on HttpContext.Current; when no session is found, the group
            // list is empty.
            string session_id = ((ObnevioIdentity)System.Web.HttpContext.Current.User.Identity).AuthenticationCode;
            var current_session = FormsSessionManager.Sessions[FormsAppContext.Current, session_id];
            List<string> sidList = current_session?.GetAllGroupSids() ?? new List<string>() ;
            List<int> groupIds = new List<int>();

            // Group ids are gathered only when IsParticipant returns false; otherwise groupIds
            // stays empty and group shares match nothing. Groups not found by sid, or not active,
            // are skipped.
            if(!LfFormsRoles.Current.IsParticipant(_WebApiContext.AppContext))
            {
                foreach (string sid in sidList)
                {
                    cf_usergroups lfFormsUserGroup = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, sid);
                    if (lfFormsUserGroup != null && lfFormsUserGroup.is_activated == ActivationStates.Active)
                    {
                        groupIds.Add(lfFormsUserGroup.group_id);
                    }
                }
            }            
            // When the role service returns a list, a dashboard passes if its process is in that
            // list, or if it is shared to this user id, or to one of the collected groups. When it
            // returns null, no such condition is added and only the tenant, deletion and process
            // filters apply.
            List<int> BPCanBeViewed = LfFormsRolesServices.Current.BusinessProcessesThatHasRole(
                FormsAppContext.Current,
                FormsBusinessProcessRole.BUSINESS_PROCESS_ROLE_VIEWER,
                false);
            if (BPCanBeViewed != null)
            {
                whereClause = whereClause.And(d =>
                BPCanBeViewed.Contains(d.cf_business_processes.bp_id) ||
                        d.dashboard_security.Any(sec => sec.type == UserToSecurityObjectMappingUserGroupTypes.User && currentLogonUser.UserId == sec.user_group_id) ||
                        d.dashboard_security.Any(sec => sec.type == UserToSecurityObjectMappingUserGroupTypes.UserGroup && groupIds.Contains(sec.user_group_id)));
            }

            return whereClause;
        }

        /// <summary>
        /// Resolves both sort parameters, runs the paged query with the filter, filterByDashboard
        /// and user id, and maps each returned view row to a contract.
        /// </summary>
        public DashboardDCList GetDashboards(Expression<Func<dashboard, bool>> where, string filterByDashboard, string sortBy, string thenSortBy, int limit, int offset, int currentLogonUserUID)
        {
            DashboardDCList result = new DashboardDCList();
            // Held as dynamic because GetSortingMode returns the interface, while SortKey and
            // SortDirection are read from the concrete QuerySortParameter, whose key type is
            // string or bool.
            dynamic sortBySortMode = GetSortingMode(sortBy);
            dynamic thenSortBySortMode = GetSortingMode(thenSortBy);
            foreach (QuaraZo.EntityModels.v_dashboard dashboard in _DashboardQueryObject.DoQuery(where, filterByDashboard, sortBySortMode.SortKey, thenSortBySortMode.SortKey, sortBySortMode.SortDirection, thenSortBySortMode.SortDirection, currentLogonUserUID, limit, offset, _WebApiContext.AppContext))
            {
                result.Add(ConvertToDC(dashboard));
            }
            return result;
        }

        public DashboardDC ConvertToDC(QuaraZo.EntityModels.v_dashboard dashboard)
        {
            DashboardDC dashboardDC = new DashboardDC();

            // Each field is copied only when selected; unselected id, type and favourite fields
            // keep their default values.
            if (_FieldSelector.IsSelected(() => dashboardDC.BPId))
            {
                dashboardDC.BPId = dashboard.bp_id;
            }
            if (_FieldSelector.IsSelected(() => dashboardDC.DashboardId))
            {
                dashboardDC.DashboardId = dashboard.dash_id;
            }
            if (_FieldSelector.IsSelected(() => dashboardDC.Type))
            {
                dashboardDC.Type = dashboard.type;
            }
            // An unselected Name or ProcessName gets the "__NA" marker instead of staying null.
            dashboardDC.Name = _FieldSelector.IsSelected(() => dashboardDC.Name) ? dashboard.name : "__NA";
            dashboardDC.ProcessName = _FieldSelector.IsSelected(() => dashboardDC.ProcessName) ? dashboard.process_name : "__NA";          
            if (_FieldSelector.IsSelected(() => dashboardDC.IsFavorite))
            {
                dashboardDC.IsFavorite = dashboard.is_favorite;
            }              

            return dashboardDC;
        }

        /// <summary>
        /// Matching is case-insensitive, and null or any unlisted value falls back to name
        /// ascending. For example, "ProcessName_DES" becomes "processname_des" and sorts by
        /// process_name descending, while "name_desc" matches no case and sorts by name ascending.
        /// </summary>
        private IQuerySortParameter GetSortingMode(string sortingStr)
        {
            if (sortingStr != null)
            {
                sortingStr = sortingStr.ToLower();
            }
            switch (sortingStr)
            {
                case "dashboardname_asc":
                    return new QuerySortParameter<QuaraZo.EntityModels.v_dashboard, string>()
                    {
                        SortKey = d => d.name,
                        SortDirection = SortDirection.Ascending
                    };
                case "dashboardname_des":
                    return new QuerySortParameter<QuaraZo.EntityModels.v_dashboard, string>()
                    {
                        SortKey = d => d.name,
                        SortDirection = SortDirection.Descending
                    };
                case "processname_asc":
                    return new QuerySortParameter<QuaraZo.EntityModels.v_dashboard, string>()
                    {
                        SortKey = d => d.process_name,
                        SortDirection = SortDirection.Ascending
                    };
                case "processname_des":
                    return new QuerySortParameter<QuaraZo.EntityModels.v_dashboard, string>()
                    {
                        SortKey = d => d.process_name,
                        SortDirection = SortDirection.Descending
                    };
                case "isfavorite_asc":
                    return new QuerySortParameter<QuaraZo.EntityModels.v_dashboard, bool>()
                    {
                        SortKey = d => d.is_favorite,
                        SortDirection = SortDirection.Ascending
                    };
                case "isfavorite_des":
                    return new QuerySortParameter<QuaraZo.EntityModels.v_dashboard, bool>()
                    {
                        SortKey = d => d.is_favorite,
                        SortDirection = SortDirection.Descending
                    };
                default:
                    return new QuerySortParameter<QuaraZo.EntityModels.v_dashboard, string>()
                    {
                        SortKey = d => d.name,
                        SortDirection = SortDirection.Ascending
                    };
            }
        }

        /// <summary>
        /// Flips the favourite mark on this dashboard for the logged-on user through the dashboard
        /// repository; nothing is returned.
        /// </summary>
        public void ToggleFavorite(int dashId)
        {         
            LfFormsUser currentLogonUser = this._WebApiContext.CurrentLogonUserStub;
            _WebApiContext.DashboardRepository.ToggleFav(dashId, currentLogonUser.UserId);
        }
    }
}
