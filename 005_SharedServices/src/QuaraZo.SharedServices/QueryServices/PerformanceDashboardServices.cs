using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using SharedServices.InternalObjects;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Base of the performance dashboard's query services: a business process's ended instances and tasks that meet the
    /// filter (start and end dates, the named date range counted on the items' ends, stages, weekends counted or not).
    /// The caching service computes a dashboard ahead and stores it; a viewer gets the stored one when the cache is on.
    /// </summary>
    public abstract class PerformanceDashboardServices : ApiQueryServices
    {
        private static readonly object _cacheLock = new object();
        private static readonly string[] TaskStatuses = { "cancel", "terminat", "skip" };
        protected IFieldsSelector _FieldSelector;
        protected PerformanceDashboardFilter _Filter;
        protected int? _Limit;
        private bool _UseCache;
        private string _FilterJson;
        private string _Fields;

        /// <param name="performanceDashboardFields">The fields of the data contract to fill ("all" for every one).</param>
        /// <param name="filter">The filter as JSON, its dates in the signed-in user's time zone.</param>
        /// <param name="limit">How many steps the task lists show at most.</param>
        protected PerformanceDashboardServices(IWebApiContext webApiContext, string performanceDashboardFields, string filter, int? limit)
            : base(webApiContext)
        {
            Initialize(performanceDashboardFields, filter, limit);
        }

        /// <summary>For the caching service: computed as <paramref name="currentUser"/> outside a request.</summary>
        protected PerformanceDashboardServices(IEntityContext appContext, ObnevioIdentity currentUser, string performanceDashboardFields, string filter, int? limit)
            : base(appContext, currentUser)
        {
            Initialize(performanceDashboardFields, filter, limit);
        }

        private void Initialize(string fields, string filter, int? limit)
        {
            var parameters = new PerformanceDashboardQueryParameters(fields, filter, _WebApiContext.CurrentLogonUserStub.GetTimeZone().Id);
            _FieldSelector = parameters;
            _Filter = parameters.Filter;
            _FilterJson = filter;
            _Fields = fields;
            _Limit = limit;
            _UseCache = _WebApiContext.OptionRepository.IsDashboardCacheEnabled();
        }

        /// <summary>
        /// The dashboard of the business process, its task lists sorted by <paramref name="taskSortBy"/> ("overdue", else
        /// the longest first). With <paramref name="updateCache"/> (the caching service) it is computed and stored;
        /// otherwise the user must have the right to view the dashboard and gets the stored one when the cache is on.
        /// </summary>
        public PerformanceDashboardDC Get(int bpid, string taskSortBy, bool updateCache = false)
        {
            var cacheKey = "pd-" + ResultCachingHelper.GetCacheKey(new[] { GetType().Name, bpid.ToString(), _FilterJson ?? "", taskSortBy ?? "", _Fields ?? "", _Limit.ToString(), _WebApiContext.CurrentLogonUserStub.GetTimeZone().Id });
            Dictionary<string, object> cached;
            List<byte[]> streams;
            if (!updateCache)
            {
                var authorization = new AuthorizationServices(_WebApiContext);
                authorization.CheckAuthorization(authorization.GetDashboardAuthorization(DashboardType.PerformanceDashboard, bpid), AccessType.ViewAccess);
                if (_UseCache && CacheStorage.Table.Get(cacheKey, out cached, out streams) && cached != null && cached.ContainsKey("dashboard"))
                {
                    return (PerformanceDashboardDC)cached["dashboard"];
                }
                return Complete(bpid, GetInternal(bpid, taskSortBy, false));
            }
            lock (_cacheLock)
            {
                var result = Complete(bpid, GetInternal(bpid, taskSortBy, true));
                if (_UseCache)
                {
                    CacheStorage.Table.Add(cacheKey, new Dictionary<string, object> { { "dashboard", result } }, new List<byte[]>());
                }
                return result;
            }
        }

        private PerformanceDashboardDC Complete(int bpid, PerformanceDashboardDC result)
        {
            if (_FieldSelector.IsSelected(() => result.DashboardName) || _FieldSelector.IsSelected(() => result.DashboardId))
            {
                var dashboard = _WebApiContext.DashboardRepository.GetDashboardByBpid(bpid, DashboardType.PerformanceDashboard);
                if (_FieldSelector.IsSelected(() => result.DashboardName)) result.DashboardName = dashboard?.name;
                if (_FieldSelector.IsSelected(() => result.DashboardId)) result.DashboardId = dashboard?.id;
            }
            result.LastUpdated = _WebApiContext.CurrentLogonUserStub.LocalizeDateForDC(DateTime.UtcNow);
            return result;
        }

        protected abstract PerformanceDashboardDC GetInternal(int bpid, string taskSortBy, bool useCache = false);

        /// <summary>The time zone the filter's named date range is counted in: the filter's own, else the user's.</summary>
        protected TimeZoneInfo FilterTimeZone
        {
            get { return string.IsNullOrEmpty(_Filter.TimeZone) ? _WebApiContext.CurrentLogonUserStub.GetTimeZone() : TimeZoneInfo.FindSystemTimeZoneById(_Filter.TimeZone); }
        }

        /// <summary>The ends (UTC) the items must lie between: the filter's end dates, else the named date range up to now.</summary>
        protected Tuple<DateTime?, DateTime?> EndRange()
        {
            if (_Filter.EndDateFrom != null || _Filter.EndDateTo != null)
            {
                return Tuple.Create(_Filter.EndDateFrom, _Filter.EndDateTo);
            }
            var zone = FilterTimeZone;
            var start = _Filter.GetDateRangeStart(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone));
            return Tuple.Create(start.HasValue ? TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start.Value, DateTimeKind.Unspecified), zone) : (DateTime?)null, (DateTime?)null);
        }

        /// <summary>The ended instances of the process's processes that meet the filter.</summary>
        protected Expression<Func<cf_bp_main_instances, bool>> InstanceCriteria(int bpid)
        {
            var end = EndRange();
            Expression<Func<cf_bp_main_instances, bool>> where = i => i.cf_bp_processes.bp_id == bpid && i.cf_bp_processes.cf_business_processes.is_deleted != 1
                && i.start_date != null && i.end_date != null && !i.stats_removed && i.status != (int)MainInstanceStatus.Active;
            if (_Filter.ItemStatus == MetricStatus.Completed) where = where.And(i => i.status == (int)MainInstanceStatus.Completed);
            if (_Filter.StartDateFrom != null) where = where.And(i => i.start_date >= _Filter.StartDateFrom);
            if (_Filter.StartDateTo != null) where = where.And(i => i.start_date <= _Filter.StartDateTo);
            if (end.Item1 != null) where = where.And(i => i.end_date >= end.Item1);
            if (end.Item2 != null) where = where.And(i => i.end_date <= end.Item2);
            return where;
        }

        /// <summary>The ended runs of the process's steps (in the stages the filter names, when it names any) that meet the filter.</summary>
        protected IQueryable<cf_bp_worker_instance_history> EndedSteps(int bpid)
        {
            var end = EndRange();
            Expression<Func<cf_bp_worker_instance_history, bool>> where = h => h.finish_date != null && h.cf_bp_steps != null
                && h.cf_bp_steps.cf_bp_processes.bp_id == bpid && h.cf_bp_steps.cf_bp_processes.cf_business_processes.is_deleted != 1;
            if (_Filter.StartDateFrom != null) where = where.And(h => h.task_first_assigned_date >= _Filter.StartDateFrom);
            if (_Filter.StartDateTo != null) where = where.And(h => h.task_first_assigned_date <= _Filter.StartDateTo);
            if (end.Item1 != null) where = where.And(h => h.finish_date >= end.Item1);
            if (end.Item2 != null) where = where.And(h => h.finish_date <= end.Item2);
            var stages = (_Filter.Stages ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s.Trim())).ToList();
            if (stages.Any()) where = where.And(h => stages.Contains(h.cf_bp_steps.cf_bp_milestones.milestone_id));
            return new WorkerInstanceHistoryQueryObject().GetQuery(where, _WebApiContext.AppContext);
        }

        /// <summary>How a task ended, from its run's status: canceled, terminated, skipped or (else) completed.</summary>
        protected static string TaskEnd(string status)
        {
            return TaskStatuses.FirstOrDefault(s => (status ?? "").StartsWith(s, StringComparison.OrdinalIgnoreCase)) ?? "complete";
        }

        /// <summary>The minutes between the two times, weekends left out when the filter says so.</summary>
        protected double Minutes(DateTime start, DateTime end)
        {
            return _Filter.IncludeWeekends == false ? DateTimeHelper.DateDiffExcludingWeekends(start, end) : (end - start).TotalMinutes;
        }

        /// <summary>Per day (in the filter's time zone) the items ended on: how many and their average cycle time.</summary>
        protected TrendMetricDCList Trend(IEnumerable<Tuple<DateTime, double>> endsAndMinutes)
        {
            var zone = FilterTimeZone;
            var trend = new TrendMetricDCList();
            trend.AddRange(endsAndMinutes.GroupBy(e => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(e.Item1, DateTimeKind.Utc), zone).Date).OrderBy(g => g.Key)
                .Select(g => new TrendMetricDC { Date = g.Key, TotalCount = g.Count(), CycleTime = g.Average(e => e.Item2) }));
            return trend;
        }
    }
}
