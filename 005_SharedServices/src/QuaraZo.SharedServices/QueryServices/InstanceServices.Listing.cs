using System;
using System.Linq;
using System.Linq.Expressions;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class InstanceServices
    {
        /// <summary>
        /// The methods below read this field, and in this file only the context-taking constructor
        /// sets it.
        /// </summary>
        private IWebApiContext _WebApiContext;

        /// <summary>
        /// For the services that list instances along with their own data (submissions, tasks): the Web API context the
        /// instances are converted for, and the listing parameters as the other constructor takes them. The newer
        /// version's submission options that follow (payment history, archived tasks) are "none" at every caller: this
        /// version's instance listing fills no submissions.
        /// </summary>
        public InstanceServices(IWebApiContext webApiContext,
            string instance_fields,
            string totalCountMode = "",
            string startedByList = "",
            string assignedToList = "",
            string submissionByList = "",
            string BpIdList = "",
            string categories = "",
            string workerMode = "",
            string worker_fields = "",
            string workerHistoryMode = "",
            string worker_history_fields = "",
            string stepMode = "",
            string step_fields = "",
            string submissionMode = "",
            string submission_fields = "",
            string workerResumeMode = "",
            string workerResume_fields = "",
            string filterByAssignedUsers = "",
            string paymentHistoryMode = "",
            string paymentHistory_fields = "",
            string submissionfilterBy = "",
            string workerResumeArchiveMode = "",
            string workerResumeArchive_fields = "")
            : this(instance_fields, totalCountMode, startedByList, assignedToList, submissionByList, BpIdList, categories, workerMode, worker_fields,
                  workerHistoryMode, worker_history_fields, stepMode, step_fields, submissionMode, submission_fields, workerResumeMode, workerResume_fields,
                  filterByAssignedUsers)
        {
            // The chained constructor runs first, so it cannot see this context. The field is
            // assigned only after it returns.
            _WebApiContext = webApiContext;
        }

        /// <summary>
        /// The newer version's constructor (the operational dashboard's instance counts): the 24 arguments above, with the
        /// categories given as instance states (<see cref="RoutingInstanceStatus"/> names, e.g. IN_PROGRESS) as well as
        /// <see cref="InstanceCategory"/> names. The three last arguments are not known: the one caller passes null, null
        /// and false, and nothing here reads them.
        /// </summary>
        public InstanceServices(IWebApiContext webApiContext, string instance_fields, string totalCountMode, string startedByList,
            string assignedToList, string submissionByList, string BpIdList, string categories, string workerMode, string worker_fields,
            string workerHistoryMode, string worker_history_fields, string stepMode, string step_fields, string submissionMode,
            string submission_fields, string workerResumeMode, string workerResume_fields, string filterByAssignedUsers,
            string paymentHistoryMode, string paymentHistory_fields, string submissionfilterBy, string workerResumeArchiveMode,
            string workerResumeArchive_fields, string unknown1, string unknown2, bool unknown3)
            : this(webApiContext, instance_fields, totalCountMode, startedByList, assignedToList, submissionByList, BpIdList,
                  string.Join(",", (categories ?? "").Split(',').Select(c => Enum.TryParse(c, true, out InstanceCategory _)
                      || !Enum.TryParse(c, true, out RoutingInstanceStatus status) ? c : ((WorkerInstanceCategory)(int)status).ToString())),
                  workerMode, worker_fields, workerHistoryMode, worker_history_fields, stepMode, step_fields, submissionMode, submission_fields,
                  workerResumeMode, workerResume_fields, filterByAssignedUsers, paymentHistoryMode, paymentHistory_fields, submissionfilterBy,
                  workerResumeArchiveMode, workerResumeArchive_fields)
        {
        }

        /// <summary>
        /// The instance <paramref name="mainInstanceId"/> for the Web API context's user (as Get(context, id) gives it), with
        /// <paramref name="recordQueriedCount"/> of its worker instances and tasks from <paramref name="recordSkippedCount"/>
        /// (the printed action history).
        /// </summary>
        public MainInstanceDC Get(int mainInstanceId, int recordQueriedCount, int recordSkippedCount)
        {
            // A null instance is returned as it is.
            MainInstanceDC instance = Get(_WebApiContext, mainInstanceId);
            if (instance?.WorkerInstances != null)
            {
                // The page is copied to a new list before Clear, because Skip and Take read the
                // same list lazily. Clearing first would leave an empty page. E.g. 12 worker
                // instances, skip 10, take 5 leaves 2.
                var page = instance.WorkerInstances.Skip(recordSkippedCount).Take(recordQueriedCount).ToList();
                instance.WorkerInstances.Clear();
                instance.WorkerInstances.AddRange(page);
            }
            if (instance?.Tasks != null)
            {
                var page = instance.Tasks.Skip(recordSkippedCount).Take(recordQueriedCount).ToList();
                instance.Tasks.Clear();
                instance.Tasks.AddRange(page);
            }
            return instance;
        }

        /// <summary>
        /// The newer version's listing (the operational dashboard counts a process's instances with it), for the Web API
        /// context's user: the instances of the page (<paramref name="recordQueriedCount"/> from <paramref name="recordSkippedCount"/>,
        /// sorted) and their total count, of the business processes <paramref name="bpid"/> (comma-separated ids, all when
        /// empty), having a worker instance in one of <paramref name="statuses"/> (comma-separated <see cref="RoutingInstanceStatus"/>
        /// names, any when empty), started and ended within the dashboard <paramref name="filter"/>'s dates.
        /// Who may list them: with <paramref name="bypassSecurity"/> (the dashboard cache's refresh) anyone; with a dashboard
        /// (<paramref name="dashId"/> above 0) a viewer of that dashboard, the instances of its business process; else as the
        /// other Get (the user lists their own instances), with its name filters.
        /// Not known (every caller passes null, false or ""; nothing here reads them): <paramref name="unknown8"/>,
        /// <paramref name="unknown10"/>, <paramref name="unknown15"/> to <paramref name="unknown23"/>, <paramref name="unknown26"/>.
        /// </summary>
        public MainInstanceDCListResponse Get(int recordQueriedCount, int recordSkippedCount, string sortby, string filterByStepName,
            string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string unknown8, bool FilterOr, bool unknown10,
            string lastQueryTime, string thenby, string bpid, string statuses, string unknown15, string unknown16, string unknown17,
            string unknown18, string unknown19, string unknown20, string unknown21, string unknown22, string unknown23, int dashId,
            bool bypassSecurity, string unknown26, PerformanceDashboardFilter filter)
        {
            IEntityContext appContext = _WebApiContext.AppContext;
            LfFormsUser currentLogonUser = _WebApiContext.CurrentLogonUserStub;
            Expression<Func<cf_bp_main_instances, bool>> where;
            // On these paths GetFilterCriteria is not used, so the name filters, FilterOr and
            // lastQueryTime add nothing to the where.
            if (bypassSecurity || dashId > 0)
            {
                int[] categories = _InstanceQueryParameters.Categories;
                where = mi => mi.cf_bp_processes.cf_business_processes.is_deleted != 1 && categories.Contains(mi.status);
                // With bypassSecurity, no tenant or dashboard condition is added, so instances of
                // every tenant match.
                if (!bypassSecurity)
                {
                    int tenantId = currentLogonUser.TenantId;
                    where = where.And(mi => mi.cf_bp_processes.cf_business_processes.tenant_id == tenantId);
                    var dashboard = _WebApiContext.DashboardRepository.GetDashboardById(dashId);
                    var authorization = new AuthorizationServices(_WebApiContext);
                    // The authorization check runs before the dashboard's business process is
                    // added to the filter.
                    authorization.CheckAuthorization(dashboard == null ? null : authorization.GetDashboardAuthorization(dashboard.type, dashboard.bp_id), AccessType.ViewAccess);
                    where = where.And(mi => mi.cf_bp_processes.bp_id == dashboard.bp_id);
                }
            }
            else
            {
                where = GetFilterCriteria(appContext, filterByStepName, filterByBPName, filterByInstanceName, filterByInitiatorName, FilterOr, currentLogonUser, lastQueryTime);
            }
            // Every entry must parse as an int. An empty entry, as in "3,,4" or a trailing comma,
            // throws FormatException.
            if (!string.IsNullOrEmpty(bpid))
            {
                int[] bpIds = bpid.Split(',').Select(int.Parse).ToArray();
                where = where.And(mi => bpIds.Contains(mi.cf_bp_processes.cf_business_processes.bp_id));
            }
            if (!string.IsNullOrEmpty(statuses))
            {
                // Names are matched ignoring case, and an unknown name throws. An instance matches
                // when any one of its worker instances is in one of the states.
                int[] states = statuses.Split(',').Select(s => (int)(RoutingInstanceStatus)Enum.Parse(typeof(RoutingInstanceStatus), s, true)).ToArray();
                where = where.And(mi => mi.cf_bp_worker_instances.Any(wi => states.Contains((int)wi.status)));
            }
            // Each date bound is skipped on its own when null. The bounds that are given are
            // inclusive.
            if (filter != null)
            {
                DateTime? startFrom = filter.StartDateFrom, startTo = filter.StartDateTo, endFrom = filter.EndDateFrom, endTo = filter.EndDateTo;
                where = where.And(mi => (startFrom == null || mi.start_date >= startFrom) && (startTo == null || mi.start_date <= startTo)
                    && (endFrom == null || mi.end_date >= endFrom) && (endTo == null || mi.end_date <= endTo));
            }

            var response = new MainInstanceDCListResponse { MainInstanceDCList = new MainInstanceDCList() };
            DateTime lastQueryUTCTime;
            // An unparseable or empty lastQueryTime means no instance is dropped below.
            bool listedBefore = DateTime.TryParse(lastQueryTime, out lastQueryUTCTime);
            foreach (cf_bp_main_instances bp_mi in GetViewListQuery(where, appContext, recordQueriedCount, recordSkippedCount, sortby, lastQueryTime, thenby, currentLogonUser).ToList())
            {
                MainInstanceDC mainInstanceDC = ConvertToDataContract(bp_mi, currentLogonUser, appContext, _WebApiContext.UrlHelper, false);
                // Dropped after paging, so a page can hold fewer than recordQueriedCount instances
                // while TotalCount still counts the dropped ones.
                if (listedBefore && mainInstanceDC.LastUpdateTime > lastQueryUTCTime)
                {
                    continue;
                }
                // Worker instances are filled only in ALL mode. Otherwise they stay as the
                // conversion left them.
                if (_InstanceQueryParameters.WorkerInstanceQueryParameters.WorkerInstancePopulationMode == WorkerInstanceListingMode.ALL)
                {
                    mainInstanceDC.WorkerInstances = _WorkerInstanceServices.Get(_WebApiContext, bp_mi, false);
                }
                response.MainInstanceDCList.Add(mainInstanceDC);
            }
            if (_InstanceQueryParameters.TotalCountPopulationMode == TotalCountListingMode.Show)
            {
                // A separate query over the same where, ignoring the page and the lastQueryTime
                // drop.
                response.TotalCount = _InstanceQueryObject.DoQueryForCounts(where, appContext);
            }
            return response;
        }

        /// <summary>
        /// The instance's own data (without its worker instances and without the access check of <see cref="Get(IWebApiContext, int, bool)"/>),
        /// for the signed-in user of the Web API context; its data admin right when that field is selected.
        /// </summary>
        public MainInstanceDC QuickConvertToDataContract(cf_bp_main_instances bp_mi)
        {
            var user = _WebApiContext.CurrentLogonUserStub;
            var selector = new MainInstanceDC();
            // The role lookup runs only when DataAdminRights is selected. An instance whose
            // process has no bp_id is checked against -1.
            bool isDataAdmin = _FieldSelector.IsSelected(() => selector.DataAdminRights)
                && LfFormsRolesServices.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE,
                    bp_mi.cf_bp_processes.bp_id ?? -1, TenantScope.TENANT);
            return ConvertToDataContract(bp_mi, user, _WebApiContext.AppContext, _WebApiContext.UrlHelper, isDataAdmin);
        }

        /// <summary>The instance for <paramref name="currentLogonUser"/>, over the Web API context's application context.</summary>
        public MainInstanceDC ConvertToDataContract(cf_bp_main_instances bp_mi, LfFormsUser currentLogonUser)
        {
            // This path never grants data admin rights.
            return ConvertToDataContract(bp_mi, currentLogonUser, _WebApiContext.AppContext, _WebApiContext.UrlHelper, false);
        }
    }
}
