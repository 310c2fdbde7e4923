/*
 * Builds the performance dashboard response for one business process from optional sections, each
 * chosen by name in a comma-separated include string. Get hands off to GetInternal, which checks
 * access, may load a stored result dictionary, and for each requested section passes the shared
 * dictionary plus the name and arguments of a private query method to ResultCachingHelper. Filters
 * from the Expression Getters region feed the query objects, and the ConvertToDC overloads copy
 * only the fields the parameters object selects into data contracts. With updateCache set, access
 * checks and cache reads are skipped, and the newly filled dictionary is stored if caching is
 * enabled.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using FormsResource.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SharedServices.InternalObjects;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The query objects, parameters and _Filter are set once in Initialize and then read by every
    /// query method of the instance.
    /// </summary>
    public class OperationalDashboardServices : ApiQueryServices
    {
        #region Private Members
        /// <summary>
        /// Casts the worker-resume parameters object to IFieldsSelector on first use and keeps it
        /// in _fieldSelector; the cast throws if that object does not implement the interface, and
        /// null is returned while the parameters are unset.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _WorkerResumeQueryParameters != null)
                {
                    _fieldSelector = (IFieldsSelector)_WorkerResumeQueryParameters;
                }
                return _fieldSelector;
            }
        }
        private IFieldsSelector _fieldSelector;
        private EntityModels.QueryObjects.InstanceQueryObject _instanceQueryObject = new EntityModels.QueryObjects.InstanceQueryObject();
        private WorkerResumeQueryObject _WorkerResumeQueryObject;
        private WorkerInstanceQueryObject _WorkerInstanceQueryObject;
        private IWorkerResumeQueryParameters _WorkerResumeQueryParameters;
        private InstanceServices _InstanceServices;
        /// <summary>
        /// Static, so one lock is shared by every instance; Get takes it only for cache rebuilds.
        /// </summary>
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Holds the date bounds, weekend handling, length metrics and likely-overdue mode for
        /// every query; built in Initialize from the filter text and the user's time zone id.
        /// </summary>
        protected PerformanceDashboardFilter _Filter;
        /// <summary>
        /// Read once from the option repository; when false, cached results are neither read nor
        /// stored.
        /// </summary>
        private bool _UseCache;
        private WorkerInstanceHistoryQueryObject _WorkerInstanceHistoryQueryObject;
        #endregion

        #region Constructors
        #region With web context - used by API
        /// <summary>
        /// API Constructors
        /// </summary>
        /// <param name="webApiContext">Web API context</param>
        /// <param name="operationalDashboardFields">A list of fields should be included in the DC, if null taking all</param>
        /// <param name="filter">The filter used with this object (stages, span...)</param>
        public OperationalDashboardServices(IWebApiContext webApiContext, string operationalDashboardFields, string filter)
        {
            this._WebApiContext = webApiContext;
            // Initialize reads _WebApiContext for the time zone and the cache option, so the
            // context must be assigned before this call.
            Initialize(operationalDashboardFields, filter);
        }

        #endregion

        #region With Entity Context only - used by Maintenance
        /// <summary>
        /// Maintenance Constructors
        /// </summary>
        /// <param name="appContext">App Context</param>
        /// <param name="currentUser">Signed-in user</param>
        /// <param name="filter">The filter used with this object (stages, span...)</param>
        public OperationalDashboardServices(IEntityContext appContext, ObnevioIdentity currentUser, string filter)
            : base(appContext, currentUser)
        {
            // Unlike the API constructor, no field list is taken; "all" is passed in its place.
            Initialize("all", filter);
        }
        #endregion

        /// <summary>
        /// Creates the query objects and the InstanceServices used by the counts, then reads the
        /// user's time zone and the cache option; every query method depends on the state set here.
        /// </summary>
        private void Initialize(string operationalDashboardFields, string filter)
        {
            _WorkerResumeQueryObject = new WorkerResumeQueryObject();
            // These parameters also act as the field selector through _FieldSelector and decide
            // IsPopulationNone.
            _WorkerResumeQueryParameters = new WorkerResumeQueryParameters("ALL", "all", null, "ALL", "all", "ALL", "all", "", "", "", "all", "");
            // Reused by GetInstanceCounts for both instance totals; the IN_PROGRESS status string
            // is among its settings.
            _InstanceServices = new InstanceServices(_WebApiContext, "none", "show", "all", "all", "all", "", RoutingInstanceStatus.IN_PROGRESS.ToString(), "none", "status", "none", "", "none", "name", "none", "", "none", "", "", "none", "", "", "none", "", null, null, false);
            _WorkerInstanceQueryObject = new WorkerInstanceQueryObject();
            _WorkerInstanceHistoryQueryObject = new WorkerInstanceHistoryQueryObject();

            var timeZone = _WebApiContext.CurrentLogonUserStub.GetTimeZone().Id;
            // Only the Filter property of the parsed parameters object is kept.
            _Filter = new PerformanceDashboardQueryParameters(operationalDashboardFields, filter, timeZone).Filter;
            _UseCache = _WebApiContext.OptionRepository.IsDashboardCacheEnabled();
        }
        #endregion

        /// <summary>
        /// True only when both listing modes on the worker-resume parameters are NONE; if either
        /// mode is set, it is false.
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return (_WorkerResumeQueryParameters.WorkerInstanceListingMode == WorkerInstanceListingMode.NONE
                    && _WorkerResumeQueryParameters.WorkerResumeListingMode == WorkerResumeListingMode.NONE);
            }
        }

        /// <summary>
        /// Counts instances for the business process through the shared InstanceServices and reads
        /// only TotalCount from the result. statuses is passed through as given: totalInProgress
        /// sends null and totalSuspended sends two waiting statuses joined by a comma. GetInternal
        /// fills bypassSecurity from updateCache.
        /// </summary>
        private Nullable<int> GetInstanceCounts(string bpid, string statuses, int dashId, bool bypassSecurity)
        {
            Nullable<int> total = 0;
            total = _InstanceServices.Get(0, 0, null, null, null, null, null, null, false, false,
                null, null, bpid, statuses, null, null, null, null, null, "", "", "", "", dashId, bypassSecurity, "", _Filter).TotalCount;
            return total;
        }

        /// <summary>
        /// Builds the key from the business process id, both sort choices, the step filter and a
        /// string of filter settings. A null length metric defaults to HOURS and a null
        /// likely-overdue type to CREATION_DATE, so an unset value and an explicit default give the
        /// same key. For bpid 7 and step filter -1 the parameters are {"7", filter, team sort, user
        /// sort, "-1"}, and the helper's key gets the "cd-" prefix.
        /// </summary>
        public string GetCacheKey(int bpid, string taskByTeamSortBy, string taskByUserSortBy, int userTaskFilterBy)
        {
            string filter = MetricStatus.ALL.ToString() + _Filter.IncludeWeekends + _Filter.DateRangeStr + (_Filter.StageLength ?? LengthMetric.HOURS) + (_Filter.TaskLength ?? LengthMetric.HOURS) + (_Filter.likelyOverdueType ?? LikelyOverdueType.CREATION_DATE);
            string[] parameters = new string[] { bpid.ToString(), filter, taskByTeamSortBy, taskByUserSortBy, userTaskFilterBy.ToString() };
            return $"cd-{ResultCachingHelper.GetCacheKey(parameters)}"; //Cache dashboard          
        }

        /// <summary>
        /// Cache rebuilds run under the static _cacheLock, so only one rebuild proceeds at a time
        /// across all instances; ordinary reads skip the lock and can run at the same time as a
        /// rebuild.
        /// </summary>
        public OperationalDashboardDCListResponse Get(int bpid, string include, string taskByTeamSortBy, string taskByUserSortBy, int userTaskFilterBy, bool updateCache = false)
        {
            OperationalDashboardDCListResponse operationalDashboardDCListResponse = null;
            if (updateCache)
            {
                lock (_cacheLock)
                {
                    operationalDashboardDCListResponse = GetInternal(bpid, include, taskByTeamSortBy, taskByUserSortBy, userTaskFilterBy, updateCache);
                }
            }
            else
            {
                operationalDashboardDCListResponse = GetInternal(bpid, include, taskByTeamSortBy, taskByUserSortBy, userTaskFilterBy, updateCache);
            }
            return operationalDashboardDCListResponse;
        }

        /// <summary>
        /// Order matters here: the key and the dashboard come first, the cache read happens before
        /// any section so sections can use stored values, and the store comes last so the
        /// dictionary holds every section computed in this call. Sections not named in include stay
        /// unset in the response.
        /// </summary>
        private OperationalDashboardDCListResponse GetInternal(int bpid, string include, string taskByTeamSortBy, string taskByUserSortBy, int userTaskFilterBy, bool updateCache = false)
        {
            //timezoneOffset will be used as a key. It allows for the check to be accurate even during the daylight savings transition. Because offset would stay the same, but the time would be switched by one.
            var timeZone = _WebApiContext.CurrentLogonUserStub.GetTimeZone();
            double timezoneOffset = timeZone.BaseUtcOffset.TotalHours;            
            // The key leaves out the time zone; timezoneOffset is passed separately to the cache
            // read.
            var cacheKey = GetCacheKey(bpid, taskByTeamSortBy, taskByUserSortBy, userTaskFilterBy);

            // Starts empty, so a rebuild, or a request with caching off, computes every requested
            // section; cachedStreams goes to both the read and the store along with the
            // dictionary.
            var cachedResults = new Dictionary<string, object>();
            var cachedStreams = new List<byte[]>();

            // dashboard.id feeds the instance counts and the dashboardId section, so these
            // sections need a dashboard to exist for the process.
            var dashboard = _WebApiContext.DashboardRepository.GetDashboardByBpid(bpid, DashboardType.PerformanceDashboard);

            if (!updateCache)
            {
                // Access is checked only on normal requests; a cache rebuild skips the check.
                CheckAuthorized(bpid);

                if (_UseCache) cachedResults = ResultCachingHelper.GetCachedResultsDictionary(cacheKey, cachedResults, cachedStreams, timezoneOffset);
            }
            // Written after any cache read, so these entries always reflect the current call.
            cachedResults["bpid"] = bpid;
            cachedResults["timeZone"] = timezoneOffset;

            // Only processes whose is_deleted is 0 are passed to the task filters built by
            // GetOPFilterCriteria.
            var bp_processIds = _WebApiContext.BusinessProcessRepository.GetProcessesByBusinessProcessId(bpid).Where(j => j.is_deleted == 0).Select(i => i.process_id).ToList();
            // Entries are matched whole and without regard to case but are not trimmed, so "name,
            // isAdmin" matches "name" but not " isAdmin".
            var incList = include.Split(',').ToList();

            OperationalDashboardDCListResponse operationalDashboardDCListResponse = new OperationalDashboardDCListResponse();

            if (incList.Contains("name", StringComparer.InvariantCultureIgnoreCase))
                operationalDashboardDCListResponse.Name = _WebApiContext.DashboardRepository.GetDashboardName(bpid);

            // Operational Dashboards
            if (incList.Contains("operationalDashboards", StringComparer.InvariantCultureIgnoreCase))
            {
                // No step filter here: userTaskFilterBy keeps its default of -1, so all user tasks
                // of the processes count.
                var fc = GetOPFilterCriteria(bp_processIds);
                // The method is named by string, so the argument array must match the parameter
                // list of GetOperationalDashboards.
                var opDashboardDCList = ResultCachingHelper.GetCachedListResult<OperationalDashboardDC, OperationalDashboardServices>(cachedResults, "operationalDashboards", "GetOperationalDashboards", new object[] { fc }, this);

                operationalDashboardDCListResponse.OperationalDashboardDCList = new OperationalDashboardDCList();
                operationalDashboardDCListResponse.OperationalDashboardDCList.AddRange(opDashboardDCList);
            }

            // Total In Progress
            if (incList.Contains("totalInProgress", StringComparer.InvariantCultureIgnoreCase))
            {
                // The array follows the parameters of GetInstanceCounts in order: null statuses
                // counts without a status list, and updateCache becomes bypassSecurity.
                var paramsArray = new object[] { bpid.ToString(), null, dashboard.id, updateCache };
                operationalDashboardDCListResponse.TotalInProgress = ResultCachingHelper.GetCachedResult<int?, OperationalDashboardServices>(cachedResults, "totalInProgress", "GetInstanceCounts", paramsArray, this);
            }

            // Total Suspended
            if (incList.Contains("totalSuspended", StringComparer.InvariantCultureIgnoreCase))
            {
                // Enum names joined by a comma, i.e. "WAITING_ON_SERVICE,WAITING_FOR_EVENT".
                string statuses = RoutingInstanceStatus.WAITING_ON_SERVICE.ToString() + "," + RoutingInstanceStatus.WAITING_FOR_EVENT.ToString();
                var paramsArray = new object[] { bpid.ToString(), statuses, dashboard.id, updateCache };
                operationalDashboardDCListResponse.TotalSuspended = ResultCachingHelper.GetCachedResult<int?, OperationalDashboardServices>(cachedResults, "totalSuspended", "GetInstanceCounts", paramsArray, this);
            }

            // User Task In Progress
            if (incList.Contains("userTaskInProgress", StringComparer.InvariantCultureIgnoreCase))
            {
                // No step filter, unlike the suspended count below, which applies
                // userTaskFilterBy.
                var fc = GetOPFilterCriteria(bp_processIds);

                operationalDashboardDCListResponse.UserTaskInProgress = ResultCachingHelper.GetCachedResult<int?, OperationalDashboardServices>(cachedResults, "userTaskInProgress", "GetUserTaskInProgress", new object[] { fc }, this);
            }

            // User Task Suspended
            if (incList.Contains("userTaskSuspended", StringComparer.InvariantCultureIgnoreCase))
            {
                // A userTaskFilterBy of -1 keeps every step; any other value limits the count to
                // that step, provided it is not deleted.
                var fc = GetOPFilterCriteria(bp_processIds, userTaskFilterBy);
                operationalDashboardDCListResponse.UserTaskSuspended = ResultCachingHelper.GetCachedResult<int?, OperationalDashboardServices>(cachedResults, "userTaskSuspended", "GetUserTaskSuspended", new object[] { fc }, this);
            }

            // Milestones - Milestones
            if (incList.Contains("milestoneTotals", StringComparer.InvariantCultureIgnoreCase))
            {
                // GetMilestoneTotalList takes the raw bpid and updateCache rather than a filter
                // expression.
                var paramsArray = new object[] { bpid, updateCache };
                var milestoneDCList = ResultCachingHelper.GetCachedListResult<MilestoneTotalDC, OperationalDashboardServices>(cachedResults, "milestoneTotals", "GetMilestoneTotalList", paramsArray, this);

                operationalDashboardDCListResponse.MilestoneTotalDCList = new MilestoneTotalDCList();
                operationalDashboardDCListResponse.MilestoneTotalDCList.AddRange(milestoneDCList);
            }

            // Milestones - Instance by Milestone
            if (incList.Contains("instanceByMilestone", StringComparer.InvariantCultureIgnoreCase))
            {
                var fc = GetMTFilterCriteria(bpid);
                var milestoneDCList = ResultCachingHelper.GetCachedListResult<MilestoneTotalDC, OperationalDashboardServices>(cachedResults, "instanceByMilestone", "GetInstanceByMilestoneTotalList", new object[] { fc }, this);

                // This sets the same property as the milestoneTotals section; if both are
                // included, this list is the one returned.
                operationalDashboardDCListResponse.MilestoneTotalDCList = new MilestoneTotalDCList();
                operationalDashboardDCListResponse.MilestoneTotalDCList.AddRange(milestoneDCList);
            }

            // Milestones - Milestone History
            if (incList.Contains("milestoneHistoryTotals", StringComparer.InvariantCultureIgnoreCase))
            {
                // History rows are filtered only by process and active instance; no date bounds
                // apply to this section.
                var fc = GetMHTFilterCriteria(bpid);
                var milestoneHistoryDCList = ResultCachingHelper.GetCachedListResult<MilestoneTotalDC, OperationalDashboardServices>(cachedResults, "milestoneHistoryTotals", "GetMilestoneHistoryTotalList", new object[] { fc }, this);

                operationalDashboardDCListResponse.MilestoneHistoryTotalDCList = new MilestoneTotalDCList();
                operationalDashboardDCListResponse.MilestoneHistoryTotalDCList.AddRange(milestoneHistoryDCList);
            }

            // User Totals
            if (incList.Contains("userTotals", StringComparer.InvariantCultureIgnoreCase))
            {
                var fc = GetOPFilterCriteria(bp_processIds, userTaskFilterBy);
                // The user sort choice goes to the query object and is also part of the cache key.
                var paramsArray = new object[] { fc, taskByUserSortBy };

                var approverTotalDCList = ResultCachingHelper.GetCachedListResult<ApproverTotalDC, OperationalDashboardServices>(cachedResults, "userTotals", "GetUserTotalList", paramsArray, this);

                operationalDashboardDCListResponse.UserTotalDCList = new ApproverTotalDCList();
                operationalDashboardDCListResponse.UserTotalDCList.AddRange(approverTotalDCList);
            }

            // User Total Available
            if (incList.Contains("userTotalAvailable", StringComparer.InvariantCultureIgnoreCase))
            {
                var fc = GetOPFilterCriteria(bp_processIds, userTaskFilterBy);
                var userTotalCount = ResultCachingHelper.GetCachedResult<int?, OperationalDashboardServices>(cachedResults, "userTotalAvailable", "GetUserTotalAvailable", new object[] { fc }, this);

                operationalDashboardDCListResponse.UserTotalAvaialble = userTotalCount;
            }

            // Team Totals
            if (incList.Contains("teamTotals", StringComparer.InvariantCultureIgnoreCase))
            {
                var fc = GetOPFilterCriteria(bp_processIds, userTaskFilterBy);
                // The team sort choice goes to the query object and is also part of the cache key.
                var paramsArray = new object[] { fc, taskByTeamSortBy };

                var approverTotalDCList = ResultCachingHelper.GetCachedListResult<ApproverTotalDC, OperationalDashboardServices>(cachedResults, "teamTotals", "GetTeamTotalList", paramsArray, this);

                operationalDashboardDCListResponse.TeamTotalDCList = new ApproverTotalDCList();
                operationalDashboardDCListResponse.TeamTotalDCList.AddRange(approverTotalDCList);
            }

            // Team Total - Unassigned
            if (incList.Contains("teamTotalUnassigned", StringComparer.InvariantCultureIgnoreCase))
            {
                var fc = GetOPFilterCriteria(bp_processIds, userTaskFilterBy);
                var unassignTotalCount = ResultCachingHelper.GetCachedResult<int?, OperationalDashboardServices>(cachedResults, "teamTotalUnassigned", "GetTeamTotalUnassigned", new object[] { fc }, this);

                operationalDashboardDCListResponse.TeamTotalUnassigned = unassignTotalCount;
            }

            // Dashboard Id
            if (incList.Contains("dashboardId", StringComparer.InvariantCultureIgnoreCase))
            {
                operationalDashboardDCListResponse.DashboardId = dashboard.id;
            }

            // Task Running Totals
            if (incList.Contains("taskRunningTotals", StringComparer.InvariantCultureIgnoreCase))
            {
                var fc = GetOPFilterCriteria(bp_processIds);
                var paramsArray = new object[] { fc };
                // The order of this list comes from GetTaskRunnningTotalList, which sorts by
                // average duration per task.
                var taskRunningDCList = ResultCachingHelper.GetCachedListResult<PerformanceMetricDC, OperationalDashboardServices>(cachedResults, "taskRunningTotals", "GetTaskRunnningTotalList", paramsArray, this);

                operationalDashboardDCListResponse.taskRunningDCList = new PerformanceMetricDCList();
                operationalDashboardDCListResponse.taskRunningDCList.AddRange(taskRunningDCList);
            }

            // Task Likely Overdue Totals
            if (incList.Contains("taskLikelyOverdueTotals", StringComparer.InvariantCultureIgnoreCase) && _WebApiContext.PredictionRepository.IsPredictionEnabledForProc(bpid))
            {
                // Computed only when prediction is enabled for the process.
                // GetTaskLikelyOverdueTotalList is called directly, so its list and total are
                // neither read from nor written to cachedResults.
                var fc = GetOPFilterCriteria(bp_processIds);
                int? newTotalNumber = 0;
                operationalDashboardDCListResponse.taskLikelyOverdueDCList = GetTaskLikelyOverdueTotalList(fc, out newTotalNumber);
                operationalDashboardDCListResponse.LikelyOverdueTotal = newTotalNumber;
            }

            // Instance Summary
            if (incList.Contains("instanceSummary", StringComparer.InvariantCultureIgnoreCase))
            {
                // Uses the main-instance filter, which applies both the start and end date ranges,
                // not the task filters used by the other sections.
                var fc = GetFilterCriteria(bpid);
                var paramsArray = new object[] { fc };
                operationalDashboardDCListResponse.instanceDurationSummary = ResultCachingHelper.GetCachedResult<DurationSummaryDC, OperationalDashboardServices>(cachedResults, "instanceSummary", "GetInstanceAverageDuration", paramsArray, this);
            }

            // isAdmin
            if (incList.Contains("isAdmin", StringComparer.InvariantCultureIgnoreCase))
            {
                // The role check runs on every call and is not cached.
                operationalDashboardDCListResponse.IsAdmin = LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.SYSTEM_ADMIN, bpid, TenantScope.TENANT);
            }

            // Kept when a loaded cache entry has it, so LastUpdated reports when the stored data
            // was built; otherwise the current time is used.
            if (!cachedResults.ContainsKey("lastUpdated"))
            {
                cachedResults["lastUpdated"] = DateTime.UtcNow;
            }

            // The stored value is marked as UTC whatever Kind it had in the dictionary, then
            // converted to the user's zone; for example, 14:00 UTC shows as 09:00 in a zone at
            // UTC-5.
            operationalDashboardDCListResponse.LastUpdated = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind((DateTime)cachedResults["lastUpdated"], DateTimeKind.Utc), "UTC", timeZone.Id);

            if (updateCache)
            {
                // Stores only on rebuilds with caching on; normal requests never write, even when
                // nothing was cached.
                if (_UseCache) CacheStorage.Table.Add(cacheKey, cachedResults, cachedStreams);
            }

            return operationalDashboardDCListResponse;
        }

        /// <summary>
        /// Counts the matching instances and sums, in minutes, how long each has run from
        /// start_date until now. With weekends included a plain SQL second difference is used;
        /// otherwise both ends are shifted by the user's offset before
        /// CustomDbFunctions.DiffSecondsSkipExcluded. The caller gets the sum, not an average:
        /// Total 4 with CycleTime 480 means 120 minutes per instance.
        /// </summary>
        private DurationSummaryDC GetInstanceAverageDuration(System.Linq.Expressions.Expression<Func<cf_bp_main_instances, bool>> where)
        {
            var result = new DurationSummaryDC();
            var queryEntities = _instanceQueryObject.GetQuery(where, _WebApiContext.AppContext);

            // Hours is the whole-hour part of the base offset, e.g. 5 for a +5:30 zone.
            var timezoneOffset = _WebApiContext.CurrentLogonUserStub.GetTimeZone().BaseUtcOffset.Hours;      
            // Taken once, so every row is measured against the same instant.
            var currentUtcTime = DateTime.UtcNow;

            result.Total = queryEntities.Count();

            // SqlFunctions calls only work inside a LINQ to Entities query, so this Sum must stay
            // on the database query and not move after an AsEnumerable.
            result.CycleTime = queryEntities.Sum(i => (bool)_Filter.IncludeWeekends ? (Nullable<double>)System.Data.Entity.SqlServer.SqlFunctions.DateDiff("second", i.start_date, currentUtcTime) / 60 : (Nullable<double>)CustomDbFunctions.DiffSecondsSkipExcluded(System.Data.Entity.SqlServer.SqlFunctions.DateAdd("hour", (Nullable<double>)timezoneOffset, i.start_date), System.Data.Entity.SqlServer.SqlFunctions.DateAdd("hour", timezoneOffset, currentUtcTime)) / 60);

            return result;
        }

        /// <summary>
        /// Groups running user tasks by process and step, giving each group its step name, its step
        /// id as text, its task count and its total minutes since assignment. Without weekends, the
        /// assignment time and the current time are shifted by the user's offset before
        /// DiffSecondsSkipExcluded; with weekends, DbFunctions.DiffSeconds is used directly.
        /// </summary>
        private PerformanceMetricDCList GetTaskRunnningTotalList(System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where)
        {
            var taskRunningDCList = new PerformanceMetricDCList();

            // TotalHours keeps fractional offsets, e.g. 5.5 for a +5:30 zone.
            double timeZoneOffset = _WebApiContext.CurrentLogonUserStub.GetTimeZone().BaseUtcOffset.TotalHours;
            DateTime currentUtcTime = DateTime.UtcNow;

            IEnumerable<PerformanceMetricDC> resultSortableList;

            var milestoneList = from m in _WorkerResumeQueryObject.DoQueryForRunningTask(@where, _WebApiContext.AppContext).Where(i => i.cf_bp_worker_instances != null)
                                group m by new { m.cf_bp_worker_instances.current_process_id, m.step_id } into n
                                select new PerformanceMetricDC
                                {
                                    // Name and Sid come from the first row, since every row in the
                                    // group shares the step.
                                    Name = n.Select(t => t.cf_bp_worker_instances.cf_bp_steps.name).FirstOrDefault(),
                                    Sid = n.Select(t => t.step_id).FirstOrDefault().ToString(),
                                    TotalCount = n.Count(),
                                    CycleTime = (double)(n.Sum(t => _Filter.IncludeWeekends == false ? (long)CustomDbFunctions.DiffSecondsSkipExcluded(System.Data.Entity.SqlServer.SqlFunctions.DateAdd("hour", (double?)timeZoneOffset, t.assign_date), System.Data.Entity.SqlServer.SqlFunctions.DateAdd("hour", timeZoneOffset, currentUtcTime)) : (long)System.Data.Entity.DbFunctions.DiffSeconds(t.assign_date, currentUtcTime)) / 60)
                                };

            // Sorts by average minutes per task: longest first for HOURS, shortest first
            // otherwise, with ties broken by name. Example: a step with 3 tasks totalling 180
            // minutes (average 60) and a step with 1 task of 90 minutes; HOURS lists the 90-minute
            // step first.
            if (_Filter.TaskLength == LengthMetric.HOURS)
            {
                resultSortableList = milestoneList.OrderByDescending(s => s.CycleTime / s.TotalCount).ThenBy(s => s.Name);
            }
            else
            {
                resultSortableList = milestoneList.OrderBy(s => s.CycleTime / s.TotalCount).ThenBy(s => s.Name);
            }

            // The query runs here, when AddRange enumerates it.
            taskRunningDCList.AddRange(resultSortableList);

            return taskRunningDCList;
        }

        /// <summary>
        /// Returns the five tasks picked by likelyOverdue and, through totalNumber, the sum of
        /// total over every matching row, not just those five.
        /// </summary>
        private TaskOverdueTotalDCList GetTaskLikelyOverdueTotalList(System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where, out Nullable<int> totalNumber)
        {
            var taskLikelyOverdueDCList = new TaskOverdueTotalDCList();

            IQueryable<TaskOverdueStatus> dbQuery;

            // Holds the negation of IncludeWeekends, which is the form the query object takes as
            // its flag.
            var includeWeekends = _Filter.IncludeWeekends == null ? (bool?)null : !_Filter.IncludeWeekends;

            dbQuery = _WorkerResumeQueryObject.DoQueryForTaskLikelyOverdueTotals(where, includeWeekends.Value, _WebApiContext.AppContext);

            IEnumerable<TaskOverdueTotal> resultSortableList;

            switch (_Filter.likelyOverdueType)
            {
                case (LikelyOverdueType.PREDICTED_COMPLETION):
                    // Predicted-completion mode takes the five smallest likelyOverdue values and
                    // every other mode the five largest, with ties broken by task name joined to
                    // instance name. Take runs in the database; AsEnumerable then moves the
                    // projection into memory because LocalizeDateForDC and GetApproverList are
                    // ordinary methods. due_date.Value needs each selected resume to have a due
                    // date.
                    resultSortableList = dbQuery.OrderBy(h => h.likelyOverdue).ThenBy(h => (h.taskName + h.instanceName)).Take(5).AsEnumerable().Select(t => new TaskOverdueTotal()
                    {
                        Name = t.taskName,
                        InstanceName = t.instanceName,
                        DueDate = _WebApiContext.CurrentLogonUserStub.LocalizeDateForDC(t.resume.due_date.Value),
                        InstanceId = t.instanceId,
                        ResumeId = t.resume.resume_id,
                        Total = t.total,
                        LikelyOverdue = t.likelyOverdue,
                        StepId = t.stepId,
                        ApproverList = GetApproverList(t.resume)
                    });
                    break;
                default:
                    resultSortableList = dbQuery.OrderByDescending(h => h.likelyOverdue).ThenBy(h => (h.taskName + h.instanceName)).Take(5).AsEnumerable().Select(t => new TaskOverdueTotal()
                    {
                        Name = t.taskName,
                        InstanceName = t.instanceName,
                        DueDate = _WebApiContext.CurrentLogonUserStub.LocalizeDateForDC(t.resume.due_date.Value),
                        InstanceId = t.instanceId,
                        ResumeId = t.resume.resume_id,
                        Total = t.total,
                        LikelyOverdue = t.likelyOverdue,
                        StepId = t.stepId,
                        ApproverList = GetApproverList(t.resume)
                    });
                    break;
            }
            // Any() is checked first, so an empty result yields 0 instead of summing an empty set;
            // this is a separate query from the top-five one.
            totalNumber = dbQuery.Any() ? dbQuery.Sum(m => m.total) : 0;

            taskLikelyOverdueDCList.AddRange(resultSortableList);

            return taskLikelyOverdueDCList;
        }

        /// <summary>
        /// Returns an empty list for a null resume. With a task owner snapshot, the owner is the
        /// only entry. Otherwise every approver is listed: users with snapshots first, then
        /// approvers without a user snapshot, which are read as teams and so need their team
        /// reference present.
        /// </summary>
        private ApproverDCList GetApproverList(cf_bp_worker_instnc_to_resume resume)
        {
            ApproverDCList approverList = new ApproverDCList();
            if (resume != null)
            {
                if (resume.task_owner_snapshot == null)
                {
                    var approverDCList1 = resume.cf_bp_instance_approvers.Where(a => a.cf_user_snapshot != null).Select(a => new ApproverDC()
                    {
                        username = a.cf_user_snapshot.username,
                        name = a.cf_user_snapshot.GetDisplayName(),
                        user_id = a.cf_user_snapshot.user_id
                    });
                    var approverDCList2 = resume.cf_bp_instance_approvers.Where(a => a.cf_user_snapshot == null).Select(a => new ApproverDC()
                    {
                        name = a.team.name,
                        team_id = a.team.id
                    });

                    approverList.AddRange(approverDCList1);
                    approverList.AddRange(approverDCList2);
                }
                else
                {
                    approverList.Add(
                            new ApproverDC()
                            {
                                name = resume.task_owner_snapshot.GetDisplayName(),
                                user_id = resume.task_owner_snapshot.user_id,
                                username = resume.task_owner_snapshot.username
                            });
                }
            }
            return approverList;
        }

        /// <summary>
        /// Loads the view-access rules for this process's performance dashboard and leaves the
        /// decision to CheckAuthorization; the AuthorizationDC created first is replaced by the
        /// loaded one.
        /// </summary>
        private void CheckAuthorized(int bpid)
        {
            var authSvc = new AuthorizationServices(_WebApiContext);
            AuthorizationDC authDC = new AuthorizationDC();
            authDC = authSvc.GetDashboardAuthorization(DashboardType.PerformanceDashboard, bpid);
            authSvc.CheckAuthorization(authDC, AccessType.ViewAccess);
        }

        #region Expression Getters
        /// <summary>
        /// Starts from an always-true predicate so And can chain the optional bounds. Bounds on
        /// date_created are inclusive and apply only when the filter has no stage text; a null
        /// _Filter or any stage text returns the always-true predicate.
        /// </summary>
        private Expression<Func<cf_bp_worker_instnc_to_resume, bool>> GetDateFilterCriteria()
        {
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> wFilter = x => true;
            if (_Filter != null && string.IsNullOrWhiteSpace(_Filter.Stages))
            {
                if (_Filter.StartDateFrom != null)
                {
                    wFilter = wFilter.And(a => a.date_created >= _Filter.StartDateFrom);
                }
                if (_Filter.StartDateTo != null)
                {
                    wFilter = wFilter.And(a => a.date_created <= _Filter.StartDateTo);
                }
            }
            return wFilter;
        }

        /// <summary>
        /// Keeps started instances of this process with status 1 whose business process is_deleted
        /// is not 1. Each date bound that is set narrows the result, inclusive at both ends.
        /// </summary>
        private Expression<Func<cf_bp_main_instances, bool>> GetFilterCriteria(int bpid)
        {
            Expression<Func<cf_bp_main_instances, bool>> wFilter =
                (d) => d.cf_bp_processes.cf_business_processes.is_deleted != 1 &&
                d.cf_bp_processes.bp_id == bpid &&
                d.status == 1 &&
                d.start_date != null;

            if (_Filter.StartDateFrom != null)
            {
                wFilter = wFilter.And(d => d.start_date >= _Filter.StartDateFrom);
            }
            if (_Filter.StartDateTo != null)
            {
                wFilter = wFilter.And(d => d.start_date <= _Filter.StartDateTo);
            }
            if (_Filter.EndDateFrom != null)
            {
                wFilter = wFilter.And(d => d.end_date >= _Filter.EndDateFrom);
            }
            if (_Filter.EndDateTo != null)
            {
                wFilter = wFilter.And(d => d.end_date <= _Filter.EndDateTo);
            }

            return wFilter;
        }

        /// <summary>
        /// Get the filtration criteria given the processes of the dashboard.
        /// </summary>
        /// <param name="processes"></param>
        /// <param name="userTaskFilterBy"></param>
        /// <returns>filtration criteria</returns>
        private Expression<Func<cf_bp_worker_instnc_to_resume, bool>> GetOPFilterCriteria(List<int> processes, int userTaskFilterBy = -1)
        {
            // Resume rows in any of these three statuses are kept; FastContains builds the test
            // against the property named "status".
            var statuses = new List<WorkerInstanceToResumeStatus>() { WorkerInstanceToResumeStatus.IN_PROGRESS, WorkerInstanceToResumeStatus.SUSPENDED, WorkerInstanceToResumeStatus.PAST_DUE };

            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> coreFilter = (tm => tm.cf_bp_worker_instances.cf_bp_steps.step_type == "userTask" &&
                         tm.cf_bp_worker_instances.cf_bp_main_instances.status == 1 &&
                         processes.Contains(tm.cf_bp_worker_instances.cf_bp_main_instances.process_id));

            if (userTaskFilterBy != -1)
            {
                coreFilter = coreFilter.And(wr => wr.step_id == userTaskFilterBy && wr.cf_bp_worker_instances.cf_bp_steps.is_deleted == 0);
            }

            return coreFilter
                .And(statuses.FastContains<cf_bp_worker_instnc_to_resume, WorkerInstanceToResumeStatus>("status"))
                .And(GetDateFilterCriteria());
        }

        /// <summary>
        /// Keeps worker instances of this process that have one of four step types and one of six
        /// routing statuses. When no stages are set, the start bounds are compared with
        /// task_first_assigned_date from the first history row of each instance.
        /// </summary>
        private Expression<Func<cf_bp_worker_instances, bool>> GetMTFilterCriteria(int bpid)
        {
            List<string> stepTypes = new List<string>() { "userTask", "serviceTask", "catchEvent", "throwEvent" };
            List<RoutingInstanceStatus> statuses = new List<RoutingInstanceStatus>() { RoutingInstanceStatus.COMPLETED, RoutingInstanceStatus.ENDED_EARLY, RoutingInstanceStatus.WAITING_ON_SERVICE, RoutingInstanceStatus.WAITING_FOR_EVENT, RoutingInstanceStatus.IN_PROGRESS, RoutingInstanceStatus.SUSPENDED };

            Expression<Func<cf_bp_worker_instances, bool>> coreFilter =
                (wi) => wi.cf_bp_main_instances.cf_bp_processes.bp_id == bpid;

            Expression<Func<cf_bp_worker_instances, bool>> wFilter = (wi) => true;

            if (_Filter != null && string.IsNullOrWhiteSpace(_Filter.Stages))
            {
                if (_Filter.StartDateFrom != null)
                {
                    wFilter = wFilter.And(wi => wi.cf_bp_worker_instance_history.Select(h => h.task_first_assigned_date).FirstOrDefault() >= _Filter.StartDateFrom);
                }
                if (_Filter.StartDateTo != null)
                {
                    wFilter = wFilter.And(wi => wi.cf_bp_worker_instance_history.Select(h => h.task_first_assigned_date).FirstOrDefault() <= _Filter.StartDateTo);
                }
            }
            return coreFilter.And(stepTypes.FastContains<cf_bp_worker_instances, string>("cf_bp_steps.step_type"))
                              .And(statuses.FastContains<cf_bp_worker_instances, RoutingInstanceStatus>("status"))
                              .And(wFilter);
        }

        /// <summary>
        /// Keeps history rows whose step belongs to this process and whose main instance has status
        /// 1.
        /// </summary>
        private Expression<Func<cf_bp_worker_instance_history, bool>> GetMHTFilterCriteria(int bpid)
        {
            return (wi) => wi.cf_bp_steps.cf_bp_processes.bp_id == bpid
                        && wi.cf_bp_worker_instances.cf_bp_main_instances.status == 1;
        }
        #endregion

        /// <summary>
        /// Fetches per-task totals and converts each row through ConvertToDC. The weekend flag is
        /// passed negated, so IncludeWeekends must have a value here or .Value throws.
        /// </summary>
        private OperationalDashboardDCList GetOperationalDashboards
        (
            System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where
        )
        {
            IEnumerable<cf_v_operational_tasks> queryEntities = _WorkerResumeQueryObject.DoQueryForTasksTotals(where, !_Filter.IncludeWeekends.Value, _WebApiContext.AppContext);

            var operationalDashboards = new OperationalDashboardDCList();

            foreach (var queryResult in queryEntities)
            {
                operationalDashboards.Add(ConvertToDC(queryResult));
            }

            return operationalDashboards;
        }

        /// <summary>
        /// Adds a worker-instance status test on top of the resume-status test from
        /// GetOPFilterCriteria; both sides are enum values compared as ints.
        /// </summary>
        private int GetUserTaskInProgress(System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where)
        {
            where = where.And(wr => (int)wr.cf_bp_worker_instances.status == (int)WorkerInstanceStatus.IN_PROGRESS ||
                                     (int)wr.cf_bp_worker_instances.status == (int)WorkerInstanceStatus.PAST_DUE ||
                                     (int)wr.cf_bp_worker_instances.status == (int)WorkerInstanceStatus.SUSPENDED);
            var total = _WorkerResumeQueryObject.DoQueryForCounts(where, _WebApiContext.AppContext);
            return total;
        }

        /// <summary>
        /// Counts only filtered tasks whose worker instance is SUSPENDED.
        /// </summary>
        private int GetUserTaskSuspended(System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where)
        {
            where = where.And(wr => (int)wr.cf_bp_worker_instances.status == (int)WorkerInstanceStatus.SUSPENDED);
            var total = _WorkerResumeQueryObject.DoQueryForCounts(where, _WebApiContext.AppContext);
            return total;
        }

        /// <summary>
        /// Gets stage cycle times for the process from the repository, using the filter's date
        /// bounds, the whole-hour offset, the negated weekend flag and one shared timestamp;
        /// updateCache is passed on unchanged.
        /// </summary>
        private MilestoneTotalDCList GetMilestoneTotalList(int bpid, bool updateCache)
        {
            var milestoneTotalDCList = new MilestoneTotalDCList();
            int timeZoneOffset = _WebApiContext.CurrentLogonUserStub.GetTimeZone().BaseUtcOffset.Hours;            
            var timeStamp = DateTime.UtcNow;
            var queryMilestoneDTO = _WebApiContext.BusinessProcessRepository.GetStepStageCycleTimes(bpid, -1, _Filter.StartDateFrom, _Filter.StartDateTo, _Filter.EndDateFrom, _Filter.EndDateTo, timeZoneOffset, !_Filter.IncludeWeekends.Value, updateCache, 0, 1, timeStamp);

            IEnumerable<cf_v_milestone_totals> resultSortableList;

            // Each total_cycle_time is multiplied by 24 * 3600, and ConvertToDC later divides by
            // 60, so 0.5 becomes 43,200 and then 720. HOURS sorts by largest cycle time per
            // instance first and other metrics by smallest first; total_cycle_time must not be
            // null.
            if (_Filter.StageLength == LengthMetric.HOURS)
            {
                resultSortableList = queryMilestoneDTO.Select(m => new cf_v_milestone_totals()
                {                    
                    id = m.milestone,
                    name = m.milestone_name,
                    total = m.main_instance_count,
                    cycleTime = (double)m.total_cycle_time.Value * 24 * 3600
                }).OrderByDescending(m => m.cycleTime / m.total);
            }
            else
            {
                resultSortableList = queryMilestoneDTO.Select(m => new cf_v_milestone_totals()
                {                    
                    id = m.milestone,
                    name = m.milestone_name,
                    total = m.main_instance_count,
                    cycleTime = (double)m.total_cycle_time.Value * 24 * 3600
                }).OrderBy(m => m.cycleTime / m.total);
            }
            // The sorted sequence is enumerated once, here.
            foreach (var queryResult in resultSortableList)
            {
                milestoneTotalDCList.Add(ConvertToDC(queryResult));
            }

            return milestoneTotalDCList;
        }

        /// <summary>
        /// Each row from the history query object becomes one MilestoneTotalDC, in the order the
        /// query object returns them.
        /// </summary>
        private MilestoneTotalDCList GetMilestoneHistoryTotalList(System.Linq.Expressions.Expression<Func<cf_bp_worker_instance_history, bool>> where)
        {
            var milestoneTotalDCList = new MilestoneTotalDCList();

            var queryEntities = _WorkerInstanceHistoryQueryObject.DoMilestoneHistoryTotalsQuery(where, _WebApiContext.AppContext);

            foreach (var queryResult in queryEntities)
            {
                milestoneTotalDCList.Add(ConvertToDC(queryResult));
            }

            return milestoneTotalDCList;
        }

        private MilestoneTotalDCList GetInstanceByMilestoneTotalList(System.Linq.Expressions.Expression<Func<cf_bp_worker_instances, bool>> where)
        {
            var milestoneTotalDCList = new MilestoneTotalDCList();

            var queryEntities = _WorkerInstanceQueryObject.DoMilestoneTotalsQuery(where, _WebApiContext.AppContext);

            foreach (var queryResult in queryEntities)
            {
                milestoneTotalDCList.Add(ConvertToDC(queryResult));
            }

            return milestoneTotalDCList;
        }

        /// <summary>
        /// Ordering is left to the query object through sortBy.
        /// </summary>
        private ApproverTotalDCList GetUserTotalList(System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where, string sortBy)
        {
            var approverTotalDCList = new ApproverTotalDCList();

            var queryEntities = _WorkerResumeQueryObject.DoQueryForUserTotals(where, sortBy, _WebApiContext.AppContext);

            foreach (var queryResult in queryEntities)
            {
                approverTotalDCList.Add(ConvertToDC(queryResult));
            }

            return approverTotalDCList;
        }

        /// <summary>
        /// Counts ownerless tasks that are either held by a team and not past due, or offered to at
        /// least two users; Take(2).Count() == 2 checks for at least two without counting the rest.
        /// Because &amp;&amp; binds tighter than ||, the team test and the status test form one
        /// alternative. Example: no owner, no team and three user approvers counts; no owner, a
        /// team, PAST_DUE and one user approver does not.
        /// </summary>
        private int GetUserTotalAvailable(System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where)
        {
            where = where.And(wr =>
                               wr.owner_snapshot_id == null &&
                               (wr.team != null && (int)wr.status != (int)WorkerInstanceToResumeStatus.PAST_DUE ||
                               wr.cf_bp_instance_approvers.Where(ia => ia.cf_user_snapshot != null).Take(2).Count() == 2));

            var total = _WorkerResumeQueryObject.DoQueryForCounts(where, _WebApiContext.AppContext);
            return total;
        }

        /// <summary>
        /// Ordering is left to the query object through sortBy.
        /// </summary>
        private ApproverTotalDCList GetTeamTotalList(System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where, string sortBy)
        {
            var approverTotalDCList = new ApproverTotalDCList();

            var queryEntities = _WorkerResumeQueryObject.DoQueryForTeamTotals(where, sortBy, _WebApiContext.AppContext);

            foreach (var queryResult in queryEntities)
            {
                approverTotalDCList.Add(ConvertToDC(queryResult));
            }

            return approverTotalDCList;
        }

        /// <summary>
        /// Counts the filtered tasks that have no team.
        /// </summary>
        private int GetTeamTotalUnassigned(System.Linq.Expressions.Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where)
        {
            where = where.And(wr => wr.team == null);
            var total = _WorkerResumeQueryObject.DoQueryForCounts(where, _WebApiContext.AppContext);
            return total;
        }

        #region Convert To DC
        /// <summary>
        /// This method is the one and only conversion method in this business rule. Developers should use this method only to convert all DataContract queries into DC.
        /// </summary>
        /// <param name="operationalDashboards">Input instance that needs to be converted.</param>
        /// <returns>Converted OperationalDashboardDC object.</returns>
        private OperationalDashboardDC ConvertToDC(cf_v_operational_tasks operationalDashboards)
        {
            // Fields not selected by _FieldSelector keep their default values in the returned DC.
            var operationalDashboardDC = new OperationalDashboardDC();

            if (_FieldSelector.IsSelected(() => operationalDashboardDC.StepId))
            {
                operationalDashboardDC.StepId = operationalDashboards.stepId;
            }

            if (_FieldSelector.IsSelected(() => operationalDashboardDC.TaskName))
            {
                operationalDashboardDC.TaskName = operationalDashboards.taskName;
            }

            if (_FieldSelector.IsSelected(() => operationalDashboardDC.Stage))
            {
                operationalDashboardDC.Stage = operationalDashboards.stage;
            }

            if (_FieldSelector.IsSelected(() => operationalDashboardDC.Total))
            {
                operationalDashboardDC.Total = operationalDashboards.total;
            }

            if (_FieldSelector.IsSelected(() => operationalDashboardDC.OnTime))
            {
                operationalDashboardDC.OnTime = operationalDashboards.onTime;
            }

            if (_FieldSelector.IsSelected(() => operationalDashboardDC.DueWithin24Hours))
            {
                operationalDashboardDC.DueWithin24Hours = operationalDashboards.dueIn24Hrs;
            }

            if (_FieldSelector.IsSelected(() => operationalDashboardDC.Overdue))
            {
                operationalDashboardDC.Overdue = operationalDashboards.overdue;
            }

            if (_FieldSelector.IsSelected(() => operationalDashboardDC.LikelyOverdue))
            {
                // The reported LikelyOverdue leaves out tasks that are already overdue, e.g.
                // likelyOverdue 7 and overdue 3 gives 4.
                operationalDashboardDC.LikelyOverdue = operationalDashboards.likelyOverdue - operationalDashboards.overdue;
            }

            return operationalDashboardDC;
        }

        /// <summary>
        /// Used for every milestone source; CycleTime is divided by 60 on the way out, as traced in
        /// GetMilestoneTotalList.
        /// </summary>
        private MilestoneTotalDC ConvertToDC(cf_v_milestone_totals milestoneTotal)
        {
            var milestoneTotalDC = new MilestoneTotalDC();

            if (_FieldSelector.IsSelected(() => milestoneTotalDC.Id))
            {
                milestoneTotalDC.Id = milestoneTotal.id;
            }
            if (_FieldSelector.IsSelected(() => milestoneTotalDC.Name))
            {
                milestoneTotalDC.Name = milestoneTotal.name;
            }
            if (_FieldSelector.IsSelected(() => milestoneTotalDC.Total))
            {
                milestoneTotalDC.Total = milestoneTotal.total;
            }
            if (_FieldSelector.IsSelected(() => milestoneTotalDC.CycleTime))
            {
                milestoneTotalDC.CycleTime = milestoneTotal.cycleTime / 60;
            }

            return milestoneTotalDC;
        }

        private ApproverTotalDC ConvertToDC(cf_v_operational_approver_totals approverTotal)
        {
            var approverTotalDC = new ApproverTotalDC();

            if (_FieldSelector.IsSelected(() => approverTotalDC.Name))
            {
                // The user snapshot's display name is used when present; otherwise the row's name
                // is used, wrapped in the deleted-step resource format when isDeleted is set.
                approverTotalDC.Name = approverTotal.userSnapshot == null ? approverTotal.isDeleted ? String.Format(FormsResource.Properties.Resources.STR_DELETED_STEP_NAME_FORMAT, approverTotal.name) : approverTotal.name : approverTotal.userSnapshot.GetDisplayName();
            }

            if (_FieldSelector.IsSelected(() => approverTotalDC.OnTime))
            {
                approverTotalDC.OnTime = approverTotal.onTime;
            }

            if (_FieldSelector.IsSelected(() => approverTotalDC.Overdue))
            {
                approverTotalDC.Overdue = approverTotal.overdue;
            }

            if (_FieldSelector.IsSelected(() => approverTotalDC.DueWithin24Hours))
            {
                approverTotalDC.DueWithin24Hours = approverTotal.dueWithin24Hours;
            }
            if (_FieldSelector.IsSelected(() => approverTotalDC.Id))
            {
                approverTotalDC.Id = approverTotal.id;
            }

            return approverTotalDC;
        }
        #endregion
    }
}
