/*
 * Answers a report-list request for the signed-in user. Get splits the comma-separated include and
 * name-field lists, builds one filter expression in GetFilterCriteria, then fills only the parts
 * of the response that were asked for. GetFilterCriteria combines tenant, deletion, name, process,
 * permission and license conditions into one predicate over cf_view_profile_by_bp. GetReports and
 * the count query both use that predicate, so the list and the total agree. GetReports adds the
 * user's favourite ids and two sort keys from GetSortingMode, runs the paged query, and maps each
 * row through ConvertToDC, which copies only the fields that the selector built from report_fields
 * allows.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.EntityViewModel;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json;
using E_Forms.Infrastructure;
using FormsSessionManager = E_Forms.Infrastructure.Security.FormsSessionManager;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class ReportServices : ApiQueryServices
    {
        protected IFieldsSelector _fieldSelector;
        protected IBaseProcessQueryParameters _BaseProcessQueryParameters;
        /// <summary>
        /// On first read this falls back to the query parameters built in the constructor, which
        /// are also an IFieldsSelector. The field keeps that value, so every later ConvertToDC and
        /// ConvertToBpDC call reuses it.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _BaseProcessQueryParameters != null)
                {
                    _fieldSelector = _BaseProcessQueryParameters;
                }
                return _fieldSelector;
            }
        }
        /// <summary>
        /// The numeric values match the includeMode integer that Get receives and casts. An integer
        /// outside 1 to 4 matches no case in GetFilterCriteria, so no process-id condition is
        /// added.
        /// </summary>
        private enum IncludeMode
        {
            ATLEASTONE = 1,
            EXACTLYONE = 2,
            ATLEASTALL = 3,
            EXACTLYALL = 4,
        }

        private ReportQueryObject _ReportQueryObject;
        private JsonSerializerSettings _JsonSerializerSettings;
        private AuthorizationServices _AuthorizationServices;


        /// <summary>
        /// report_fields feeds the field selector that decides which ReportDC and BusinessProcessDC
        /// properties get filled. The authorization service is built on the same web API context.
        /// </summary>
        public ReportServices(IWebApiContext webApiContext, string report_fields)
        {

            this._WebApiContext = webApiContext;
            this._BaseProcessQueryParameters = new BaseProcessQueryParameters(report_fields);
            this._ReportQueryObject = new ReportQueryObject();
            this._JsonSerializerSettings = new JsonSerializerSettings();
            this._AuthorizationServices = new AuthorizationServices(this._WebApiContext);
        }

        /// <summary>
        /// include and nameFilterInclude are comma-separated. For example, include
        /// "reports,totalCount" fills ReportDCList and TotalCount but leaves
        /// SplitReportNotification unset. Matching ignores case, but tokens are not trimmed, so "
        /// totalCount" after a comma and space does not match.
        /// </summary>
        public ReportDCListResponse Get(string filterByProcess, string filterByName, int includeMode, string nameFilterInclude, string sortBy, string thenSortBy, string include, int limit, int offset, bool scheduleReportPicker = false)
        {
            var includeParameters = include.Split(',').ToList();
            var nameFilterVals = nameFilterInclude.Split(',').ToList();
            var currentLogonUser = this._WebApiContext.CurrentLogonUserStub;
            var response = new ReportDCListResponse { };
            // The filter is built before any include check, so its checks (null user, process
            // JSON) run even when only the notification is requested.
            var filterCriteria = GetFilterCriteria(filterByProcess, filterByName, (IncludeMode)includeMode, nameFilterVals, currentLogonUser, scheduleReportPicker);

            if (includeParameters.Contains("reports", StringComparer.InvariantCultureIgnoreCase))
            {
                response.ReportDCList = GetReports(currentLogonUser, filterCriteria, sortBy, thenSortBy, limit, offset);
            }

            if (includeParameters.Contains("totalCount", StringComparer.InvariantCultureIgnoreCase))
            {
                // This uses the same predicate as GetReports but without limit and offset, so
                // TotalCount counts every match, not just the current page.
                response.TotalCount = this._ReportQueryObject.DoReportCountQuery(filterCriteria, this._WebApiContext.AppContext);
            }

            if (includeParameters.Contains("splitReportNotification", StringComparer.InvariantCultureIgnoreCase))
            {
                response.SplitReportNotification = this._WebApiContext.UserRepository.GetSplitReportNotification(this._WebApiContext.AppContext, currentLogonUser.SID, LfFormsRoles.Current.GetAllGroupIds(this._WebApiContext.AppContext));
            }

            return response;
        }

        private List<int> GetFavorites(LfFormsUser currentLogonUser)
        {
            // Reads the favourite list from the user's profile row. No row, or an empty list,
            // yields an empty id list.
            Expression<Func<cf_user_profile, bool>> where = r => r.sid == currentLogonUser.SID;
            var reportFavQuery = EntityModelHelper.GetEntityContext(this._WebApiContext.AppContext).cf_user_profile.Where(where);
            var favoriteViewIds = new List<int>();
            var profile = reportFavQuery.FirstOrDefault();
            if (profile != null && !string.IsNullOrEmpty(profile.fav_view_list))
            {
                // fav_view_list holds semicolon-separated ids, e.g. "3;7;12" becomes [3, 7, 12].
                // Any segment that is not an integer, including an empty one, makes int.Parse
                // throw.
                favoriteViewIds = profile.fav_view_list.Split(';').Select(int.Parse).ToList();
            }

            return favoriteViewIds;
        }

        private ReportDCList GetReports(LfFormsUser currentLogonUser, Expression<Func<cf_view_profile_by_bp, bool>> where, string sortBy, string thenSortBy, int limit, int offset)
        {
            var response = new ReportDCList { };
            var favoriteViewIds = GetFavorites(currentLogonUser);
            // The sort parameters are dynamic so that each QuerySortParameter's typed SortKey can
            // be handed to DoReportQuery without naming its key type here.
            dynamic sortParameters = GetSortingMode(sortBy);
            dynamic thenParameters = GetSortingMode(thenSortBy);
            IEnumerable<cf_v_reports_with_fav> queryRes = this._ReportQueryObject.DoReportQuery(favoriteViewIds, where, sortParameters.SortKey, sortParameters.SortDirection, thenParameters.SortKey, thenParameters.SortDirection, limit, offset, this._WebApiContext.AppContext);

            // The user's time zone id is read once and passed to every row conversion.
            var timeZone = this._WebApiContext.CurrentLogonUserStub.GetTimeZone().Id;
            foreach (var report in queryRes)
            {
                response.Add(ConvertToDC(report, timeZone));
            }
            return response;
        }

        private Expression<Func<cf_view_profile_by_bp, bool>> GetFilterCriteria(string filterByProcess, string filterByName, IncludeMode includeMode, List<string> nameFilterVals, LfFormsUser currentLogonUser, bool scheduleReportPicker = false)
        {
            // A null user throws before any condition is built, since the tenant and permission
            // conditions read its fields.
            if (currentLogonUser == null)
            {
                throw new ArgumentNullException(nameof(currentLogonUser));
            }

            //// filter criteria 1: Always display reports belongs to current user's tenant and not deleted.
            Expression<Func<cf_view_profile_by_bp, bool>> where = view => !view.is_deleted
                                                               && view.cf_business_processes.All(bp => bp.tenant_id == currentLogonUser.TenantId);

            //// filter criteria 2: filter by report/process/creator's name contains
            if (!string.IsNullOrWhiteSpace(filterByName))
            {
                // Seeded with false so that each chosen field widens the match through Or. If
                // nameFilterVals names none of report, process or creator, the name filter stays
                // false and a non-blank filterByName matches no report.
                Expression<Func<cf_view_profile_by_bp, bool>> nameFilter = r => false;
                if (nameFilterVals.Contains("report", StringComparer.InvariantCultureIgnoreCase))
                {
                    nameFilter = nameFilter.Or(r => r.view_name.Contains(filterByName));
                }

                if (nameFilterVals.Contains("process", StringComparer.InvariantCultureIgnoreCase))
                {
                    nameFilter = nameFilter.Or(r => r.cf_business_processes.Any(p => p.name.Contains(filterByName)));
                }

                if (nameFilterVals.Contains("creator", StringComparer.InvariantCultureIgnoreCase))
                {
                    nameFilter = nameFilter.Or(r => r.cf_user_snapshot.displayname.Contains(filterByName));
                }

                where = where.And(nameFilter);
            }

            //// filter criteria 3: filter by business process ids
            if (string.IsNullOrWhiteSpace(filterByProcess))
            {
                // If no business process is selected, display nothing
                where = r => false;
                // Returning here replaces the tenant and name conditions with a constant false. A
                // blank filterByProcess therefore gives an empty list and a zero count whatever
                // the other arguments are.
                return where;
            }

            // The value "all", in any case, skips the process-id condition. Anything else must be
            // a JSON array of integers such as "[1,2]", and JsonConvert throws on text that is
            // not.
            if (!string.Equals(filterByProcess, "all", StringComparison.InvariantCultureIgnoreCase))
            {
                var deserializedfilterByProcess = JsonConvert.DeserializeObject<List<int>>(filterByProcess, this._JsonSerializerSettings);

                // With an empty array, ATLEASTONE matches nothing and ATLEASTALL matches every
                // report. EXACTLYALL then matches only reports with no process, since their count
                // must equal zero.
                switch (includeMode)
                {
                    case IncludeMode.ATLEASTONE:
                        ////  Display reports whose associated business processes include at least one business process whose Id belongs to filterByProcess list(i.e.where bp.Id IN(1, 2))
                        where = where.And(r => r.cf_business_processes.Any(p => deserializedfilterByProcess.Contains(p.bp_id)));
                        break;
                    case IncludeMode.EXACTLYONE:
                        // Display reports with exactly one business process selected, and the id of that process in the deserializedfilterByProcess list.
                        // e.g.     if filterByProcess list contains processes with Id of 1, 2, 3, then all reports with exactly 1 process equals to process id 1, 2, or 3 will be displayed. 
                        where = where.And(r => r.cf_business_processes.Count == 1 && deserializedfilterByProcess.Contains(r.cf_business_processes.FirstOrDefault().bp_id));
                        break;
                    // With [1,2], a report on processes {1,2,5} matches here but not under
                    // EXACTLYALL.
                    case IncludeMode.ATLEASTALL:
                        // Display reports whose associated business processes include all business processes whose Id belongs to filterByProcess list(i.e.where bp.Id IN(1, 2))
                        where = where.And(r => deserializedfilterByProcess.All(p1 => r.cf_business_processes.Any(p2 => p2.bp_id == p1)));
                        break;
                    // With [1,2], a report on {1,2} matches. A report on {1} fails the count
                    // check, and one on {1,3} fails the All check.
                    case IncludeMode.EXACTLYALL:
                        // Display reports that includes exactly all processes whose Id belongs to filterByProcess list(i.e.where bp.Id IN(1, 2))
                        where = where.And(r => r.cf_business_processes.Count == deserializedfilterByProcess.Count && r.cf_business_processes.All(p => deserializedfilterByProcess.Contains(p.bp_id)));
                        break;
                }
            }
            //// filter criteria 4: Does the current user have permission to view the reports

            var authCode = ((ObnevioIdentity)System.Web.HttpContext.Current.User.Identity).AuthenticationCode;

            // Group SIDs come from the session keyed by the current identity's authentication
            // code. Without a session the list is empty, so only direct user grants can match.
            var userGroupSids = FormsSessionManager.Sessions[FormsAppContext.Current, authCode]?.GetAllGroupSids();
            if (userGroupSids == null)
            {
                userGroupSids = new List<string> { };
            }

            // Find all usergroups sid that the user is in
            var groupIds = new List<int>();
            var groupSids = new List<string>();
            foreach (var sid in userGroupSids)
            {
                var ug = cf_usergroups.GetGroupBySid(this._WebApiContext.AppContext, sid);
                // Unknown SIDs, and groups whose is_activated is not 1, are skipped, so grants
                // given to them do not count.
                if (ug != null && ug.is_activated == 1)
                {
                    groupIds.Add(ug.group_id);
                    groupSids.Add(ug.sid);
                }
            }

            // Business processes that the user has viewable permission
            var BPCanBeViewed = LfFormsRolesServices.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.BusinessProcessViewer, false);
            if (BPCanBeViewed != null)
            {
                // A report is visible when a security row of type 0 holds the user's id, or a row
                // of type 1 holds the id of an active group the user is in. Both kinds keep that
                // id in user_group_id.
                Expression<Func<cf_view_profile_by_bp, bool>> viewPermissionFilter = r => r.cf_view_security.Any(sec => sec.type == 0 && currentLogonUser.UserId == sec.user_group_id)
                                    || r.cf_view_security.Any(sec => sec.type == 1 && groupIds.Contains(sec.user_group_id));
                where = where.And(viewPermissionFilter);

                // For the picker, a report stays only when every process it involves is viewable.
                // With processes {1,4} and viewable {1,2,3}, Except leaves {4}, so the report is
                // dropped.
                if (scheduleReportPicker)
                {
                    // Leave out reports that involve processes the current user cannot view
                    where = where.And(r => !r.cf_business_processes.Select(rp => rp.bp_id).Except(BPCanBeViewed).Any());
                }
            }

            //// filter criteria 5: if quarazo doesn't have report feature, no built-in-report can be returned.
            if (!this.HasFeature(LicenseFeatures.FeatureList.Report))
            {
                where = where.And(r => !r.report_subview.Any(rs => (int)rs.type >= 1));
            }

            return where;
        }

        /// <summary>
        /// Each property is copied only when the field selector reports it selected. Unselected
        /// ones keep their defaults, except ViewName.
        /// </summary>
        private ReportDC ConvertToDC(cf_v_reports_with_fav report, String timeZone)
        {
            var reportDC = new ReportDC { };
            if (_FieldSelector.IsSelected(() => reportDC.ViewId))
            {
                reportDC.ViewId = report.view_id;
            }

            if (_FieldSelector.IsSelected(() => reportDC.BusinessProcesses))
            {
                var bpDCList = new BusinessProcessDCList { };
                // Nested processes go through ConvertToBpDC, which asks the same selector, so
                // process Id and Name follow the same report_fields list.
                bpDCList.AddRange(report.business_processes.Select((cf_business_processes bp) => ConvertToBpDC(bp)));
                reportDC.BusinessProcesses = bpDCList;
            }

            // Unlike the other fields, an unselected ViewName is set to the marker "__NA" instead
            // of being left empty.
            reportDC.ViewName = _FieldSelector.IsSelected(() => reportDC.ViewName) ? report.view_name : "__NA";

            if (_FieldSelector.IsSelected(() => reportDC.IsFavorite))
            {
                reportDC.IsFavorite = report.is_favorite;
            }

            if (_FieldSelector.IsSelected(() => reportDC.SubViewIds))
            {
                reportDC.SubViewIds = report.subviews.Select((report_subview s) => s.subview_id).ToList();
            }

            if (_FieldSelector.IsSelected(() => reportDC.CreatedBy))
            {
                // A report with no creator gets a null CreatedBy rather than an empty user stub.
                reportDC.CreatedBy = report.created_by != null ? new UserStubDC(report.created_by) : null;
            }

            if (_FieldSelector.IsSelected(() => reportDC.LastUpdated))
            {
                if (report.last_updated.HasValue)
                {
                    // The stored time is marked UTC to match the "UTC" source id given to the
                    // conversion, because a Local kind conflicts with that source and makes the
                    // conversion throw. A null last_updated leaves LastUpdated unset.
                    reportDC.LastUpdated = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(
                        DateTime.SpecifyKind(report.last_updated.Value, DateTimeKind.Utc), "UTC", timeZone);
                }
            }

            if (_FieldSelector.IsSelected(() => reportDC.Type))
            {
                reportDC.Type = report.type;
            }

            if (_FieldSelector.IsSelected(() => reportDC.ChartType))
            {
                reportDC.ChartType = report.chartType;
            }

            if (_FieldSelector.IsSelected(() => reportDC.IsAdmin))
            {
                // Authorization is looked up once per report, so asking for IsAdmin adds one check
                // for each row on the page.
                var auth = this._AuthorizationServices.GetReportAuthorization(report.view_id);
                reportDC.IsAdmin = auth.AccessType == AccessType.Admin;
            }

            if (_FieldSelector.IsSelected(() => reportDC.HasSchedule))
            {
                reportDC.HasSchedule = report.hasSchedule;
            }

            return reportDC;
        }

        private BusinessProcessDC ConvertToBpDC(cf_business_processes bp)
        {
            var bpDC = new BusinessProcessDC { };
            // The selector is asked by property name, so the process Id and Name follow the same
            // report_fields list as the report itself.
            if (_FieldSelector.IsSelected(() => bpDC.Id))
            {
                bpDC.Id = bp.bp_id;
            }

            if (_FieldSelector.IsSelected(() => bpDC.Name))
            {
                bpDC.Name = bp.name;
            }

            return bpDC;
        }

        /// <summary>
        /// The mode is lower-cased first, so "ViewName_DES" and "viewname_des" match. Null falls to
        /// the default, view name ascending, as does any unlisted string such as "viewname_asc".
        /// </summary>
        private IQuerySortParameter GetSortingMode(string sortingStr)
        {
            if (sortingStr != null)
            {
                sortingStr = sortingStr.ToLower();
            }

            switch (sortingStr)
            {
                case "viewname_des":
                    return new QuerySortParameter<cf_v_reports_with_fav, string>
                    {
                        SortKey = r => r.view_name,
                        SortDirection = SortDirection.DESC,
                    };
                // Sorts by the report's alphabetically first process name, ignoring case when
                // choosing that process.
                case "processname_asc":
                    return new QuerySortParameter<cf_v_reports_with_fav, string>
                    {
                        SortKey = r => r.business_processes.OrderBy(bp => bp.name.ToLower()).FirstOrDefault().name,
                        SortDirection = SortDirection.ASC,
                    };
                case "processname_des":
                    return new QuerySortParameter<cf_v_reports_with_fav, string>
                    {
                        SortKey = r => r.business_processes.OrderBy(bp => bp.name.ToLower()).FirstOrDefault().name,
                        SortDirection = SortDirection.DESC,
                    };
                case "isfavorite_asc":
                    return new QuerySortParameter<cf_v_reports_with_fav, bool>
                    {
                        SortKey = r => r.is_favorite,
                        SortDirection = SortDirection.ASC,
                    };
                case "isfavorite_des":
                    return new QuerySortParameter<cf_v_reports_with_fav, bool>
                    {
                        SortKey = r => r.is_favorite,
                        SortDirection = SortDirection.DESC,
                    };
                // Types 0 and 1 sort by their own value. Higher types sort by chartType plus 2,
                // e.g. chartType 0 gives key 2 and chartType 3 gives 5, which places them after
                // types 0 and 1, ordered among themselves by chartType.
                case "type_asc":
                    return new QuerySortParameter<cf_v_reports_with_fav, ReportType>
                    {
                        SortKey = r => ((int)r.type <= 1 ? r.type : (ReportType)(r.chartType + 2)),
                        SortDirection = SortDirection.ASC,
                    };
                case "type_des":
                    return new QuerySortParameter<cf_v_reports_with_fav, ReportType>
                    {
                        SortKey = r => ((int)r.type <= 1 ? r.type : (ReportType)(r.chartType + 2)),
                        SortDirection = SortDirection.DESC,
                    };
                case "createdby_asc":
                    return new QuerySortParameter<cf_v_reports_with_fav, string>
                    {
                        SortKey = r => r.created_by.displayname,
                        SortDirection = SortDirection.ASC,
                    };
                case "createdby_des":
                    return new QuerySortParameter<cf_v_reports_with_fav, string>
                    {
                        SortKey = r => r.created_by.displayname,
                        SortDirection = SortDirection.DESC,
                    };
                case "lastmodified_asc":
                    return new QuerySortParameter<cf_v_reports_with_fav, DateTime?>
                    {
                        SortKey = r => r.last_updated,
                        SortDirection = SortDirection.ASC,
                    };
                case "lastmodified_des":
                    return new QuerySortParameter<cf_v_reports_with_fav, DateTime?>
                    {
                        SortKey = r => r.last_updated,
                        SortDirection = SortDirection.DESC,
                    };
                // An empty mode sorts by a constant, so it adds no ordering of its own. Null, by
                // contrast, falls to the default view-name sort.
                case "":
                    return new QuerySortParameter<cf_v_reports_with_fav, string>
                    {
                        SortKey = r => "",
                        SortDirection = SortDirection.ASC,
                    };
                default:
                    return new QuerySortParameter<cf_v_reports_with_fav, string>
                    {
                        SortKey = r => r.view_name,
                        SortDirection = SortDirection.ASC,
                    };
            }
        }
    }
}
