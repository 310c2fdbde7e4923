/*
 * Lists, fetches, converts and submits form submissions for the signed-in user. The paged list
 * path builds two LINQ predicates over worker-instance history rows: one for rows that carry a
 * submission and one for the user's own start events that have none. It runs both through the
 * worker-history query object, merges and re-sorts them in memory, slices one page and maps each
 * row through a cached, field-selective delegate. The single-item path checks authorization before
 * mapping a submission entity. PerformSubmission filters posted values against the form's
 * attributes, drops values unchanged since the last submission, and hands a routing request to the
 * routing engine.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.Routing;
using QuaraZo.SharedServices.CachedDataContractServices;
using QuaraZo.SharedServices.DataContracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Xml.Linq;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using FormsResource.Properties;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class SubmissionServices : ApiQueryServices
    {
        /// <summary>
        /// Upper bound on how many matching main-instance ids GetSearchCriteria will load into
        /// memory for an instance-title filter. Above this count it tests the title inside the SQL
        /// predicate instead.
        /// </summary>
        const int INSTANCE_QUERY_LIMIT = 5000;
        /// <summary>
        /// Query object for cf_submissions. It is created by the two string-based constructors and
        /// used by GetViewListQuery.
        /// </summary>
        private EntityModels.QueryObjects.SubmissionQueryObject _SubmissionQueryObject;
        /// <summary>
        /// Parsed listing mode and field selections. It drives IsPopulationNone, the NONE and mode
        /// checks in the filter builders, and the field selector.
        /// </summary>
        private QueryParameters.ISubmissionQueryParameters _SubmissionQueryParameters;
        /// <summary>
        /// The conversion services below are created only by the constructor that takes an
        /// IWebApiContext. The data-contract generators skip a field whose service is null.
        /// </summary>
        private InstanceServices _InstanceQueryService;
        private WorkerInstanceHistoryServices _WorkerInstanceHistoryService;
        private WorkerInstanceHistoryResumeService _WorkerResumeArchiveService;
        /// <summary>
        /// Runs the sorted, limited history queries in the paged Get. Only the IWebApiContext
        /// constructor assigns it.
        /// </summary>
        private WorkerHistoryQueryObject _WorkerHistoryQueryObject;
        private StepServices _StepServices;
        private PaymentHistoryServices _PaymentHistoryServices;
        private IFieldsSelector _fieldSelector;
        /// <summary>
        /// Static, so its value is shared by every instance and read by the static
        /// PerformSubmission to decide where allowed attributes come from.
        /// </summary>
        private static bool HasLFServerAccess;
        /// <summary>
        /// Lazily reuses the query-parameters object as the field selector through a direct cast.
        /// The cast throws InvalidCastException if the parameters type doesn't implement
        /// IFieldsSelector.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                // Stays null until query parameters exist, so it can be resolved on a later access
                // if parameters were missing at first.
                if (_fieldSelector == null && _SubmissionQueryParameters != null)
                {
                    _fieldSelector = (IFieldsSelector)_SubmissionQueryParameters;
                }
                return _fieldSelector;
            }
        }
        /// <summary>
        /// Takes prebuilt parameters. It sets only the payment-history service, so the conversion
        /// services and query objects stay null with this constructor.
        /// </summary>
        public SubmissionServices(QueryParameters.ISubmissionQueryParameters param)
        {
            _SubmissionQueryParameters = param;
            // The null-conditional passes null payment-history parameters when no parameters are
            // given, instead of throwing here.
            _PaymentHistoryServices = new PaymentHistoryServices(param?.PaymentHistoryParameters);
        }
        /// <summary>
        /// The filter arguments are accepted but not passed on. Only the mode and field strings
        /// reach SubmissionQueryParameters.
        /// </summary>
        public SubmissionServices(string submissionMode, string submission_fields, string submissionfilterBy, string submissionfilterValue,
                                    string paymentHistoryMode, string paymentHistory_fields)
        {
            _SubmissionQueryObject = new SubmissionQueryObject();
            _SubmissionQueryParameters = new SubmissionQueryParameters(submissionMode, submission_fields, paymentHistoryMode, paymentHistory_fields);
        }
        /// <summary>
        /// The only constructor that wires every helper service, so it is the one needed for the
        /// paged Get and for conversions that include step, main instance, history or
        /// resume-archive data.
        /// </summary>
        public SubmissionServices(IWebApiContext webApiContext, string submissionMode, string submission_fields,
                                    string paymentHistoryMode, string paymentHistory_fields)
        {
            _SubmissionQueryObject = new SubmissionQueryObject();
            _SubmissionQueryParameters = new SubmissionQueryParameters(submissionMode, submission_fields, paymentHistoryMode, paymentHistory_fields);
            _PaymentHistoryServices = new PaymentHistoryServices(this._SubmissionQueryParameters.PaymentHistoryParameters);
            // The main-instance converter is built with a fixed field list and "none" for the
            // other sections. The string "none" appears to be the same convention used for modes
            // elsewhere in this file.
            _InstanceQueryService = new InstanceServices(webApiContext, "id,initiator,startDate,endDate,status,title,dataAdminRights,bpName", "", "", "", "", "", "", "", "", "", "", "none", "none", "none", "id,formId,dateCreated,createdBy,action,comment,step", "none", "", "", "none", "", "", "none", "");
            // The step converter only needs id, name, type and first-step flag for the Step field
            // of each row.
            _StepServices = new StepServices("all", "id,name,stepType,isFirstStep");
            // The history converter gets a fixed field set of history id, dates and assigned team,
            // with its sub-sections set to "none".
            QueryParameters.IWorkerInstanceHistoryQueryParameters workerInstanceHistoryParams =
                new QueryParameters.WorkerInstanceHistoryQueryParameters("all", "historyId,startDate,finishDate,teamAssigned", "none", "", "none", "", "none", "");
            _WorkerInstanceHistoryService = new WorkerInstanceHistoryServices(webApiContext, workerInstanceHistoryParams);
            _WorkerResumeArchiveService = new WorkerInstanceHistoryResumeService("all", "team,dueDate,stepName");
            _WorkerHistoryQueryObject = new WorkerHistoryQueryObject();
        }

        /// <summary>
        /// True when the caller asked for no submissions. GetFilterCriteria and
        /// GetFilterCriteriaWithLimit then return an always-false predicate.
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return _SubmissionQueryParameters.SubmissionPopulationMode == SubmissionListingMode.NONE;
            }
        }

        /// <summary>
        /// Returns one page of submission rows, merged with the user's unsubmitted start events,
        /// and sets TotalCount to show whether more rows exist beyond the page.
        /// </summary>
        public SubmissionDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, string sort, string thenby,
            string filterByStepName, string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string filterBySubmitterName,
            string filterByTeamName, string lastQueryTime, bool FilterOr, string teamIds)
        {
            SubmissionDCListResponse dcResponse = new SubmissionDCListResponse();
            dcResponse.SubmissionsDCList = new SubmissionDCList();
            // The two history queries below can run long, so the command timeout on the shared
            // persistence context is raised for this request.
            webApiContext.AppContext.GetPersistenceContext().Database.CommandTimeout = 180; // Temporary increase timeout to 180s, ref RFORMS-1306

            // Asks for one row more than the page size so that a full extra row shows another page
            // exists. For example, recordQueriedCount 20 gives queryLimit 21. A value of -1 means
            // no limit.
            int queryLimit = recordQueriedCount == -1 ? -1 : (recordQueriedCount + 1);
            // Each query must return every skipped row plus the page, because paging is applied
            // only after the two result sets are merged. With 20 requested and 40 skipped,
            // fetchLimit is 21 + 40 = 61.
            int fetchLimit = queryLimit == -1 ? -1 : (queryLimit + recordSkippedCount);

            // executing queries
            IEnumerable<string> includePropertyList = new List<string>() { "cf_bp_worker_instances.cf_bp_main_instances", "cf_bp_worker_instances.cf_bp_main_instances.cf_bp_worker_instances", "submission", "cf_bp_worker_instnc_to_resume_archive" };
            // Start-event rows are history rows with no submission for processes the current user
            // initiated. When any team id is given, this predicate matches nothing.
            Expression<Func<cf_bp_worker_instance_history, bool>> startEventWhere = GetStartEventFilterCriteria(webApiContext, FilterOr, filterByStepName, filterByBPName,
                                                                                    filterByInstanceName, filterByInitiatorName, filterBySubmitterName, filterByTeamName,
                                                                                    teamIds, lastQueryTime, true);
            // Predicate for history rows that carry a visible submission, restricted by ownership
            // or team access and by any search filters.
            Expression<Func<cf_bp_worker_instance_history, bool>> where = GetFilterCriteria(webApiContext, FilterOr, filterByStepName, filterByBPName, filterByInstanceName,
                                                                                            filterByInitiatorName, filterBySubmitterName, filterByTeamName,
                                                                                            teamIds, lastQueryTime, true);
            // GetSortingMode returns an IQuerySortParameter typed here as dynamic. This lets
            // DoQueryWithSorting and GetCompletedTasks bind their generic key types at runtime
            // from the concrete QuerySortParameter.
            dynamic sortingMode = GetSortingMode(sort, webApiContext.CurrentLogonUserStub);
            // An empty thenby falls back to the primary sort. GetCompletedTasks then skips the
            // duplicate secondary ordering because the key expressions print the same.
            dynamic SortingModeThen = GetSortingMode(string.IsNullOrEmpty(thenby) ? sort : thenby, webApiContext.CurrentLogonUserStub);

            // Both queries start at offset 0 with fetchLimit rows. Skipping in the database would
            // drop rows that belong ahead of the page once the two lists are merged.
            dynamic submissionList = _WorkerHistoryQueryObject.DoQueryWithSorting(where, sortingMode.SortKey, sortingMode.SortDirection,
                SortingModeThen.SortKey, SortingModeThen.SortDirection, fetchLimit, 0, includePropertyList, webApiContext.AppContext);

            IEnumerable<cf_bp_worker_instance_history> historyPendingTasks = submissionList;

            // Same sort, limit and eager-load list as the submission query, so both lists come
            // back ordered by the same keys before the merge.
            IEnumerable<cf_bp_worker_instance_history> startEventSubmissionList = _WorkerHistoryQueryObject.DoQueryWithSorting(startEventWhere, sortingMode.SortKey, sortingMode.SortDirection,
                SortingModeThen.SortKey, SortingModeThen.SortDirection, fetchLimit, 0, includePropertyList, webApiContext.AppContext);

            IEnumerable<cf_bp_worker_instance_history> startEventPendingTasks = startEventSubmissionList;

            // The concatenated lists are re-sorted in memory and cut to fetchLimit. For example,
            // two lists of up to 61 rows become one ordered list of at most 61.
            IEnumerable<cf_bp_worker_instance_history> submissionPendingTasks = GetCompletedTasks(Enumerable.Concat(historyPendingTasks, startEventPendingTasks), sortingMode, SortingModeThen, fetchLimit);

            // Guards only against a null result. An empty list still sets TotalCount to 0 and
            // GridLoadLimit.
            if (submissionPendingTasks != null)
            {
                // The paging skip is applied here, after the merge. With 61 merged rows and 40
                // skipped, 21 remain.
                var sNew = submissionPendingTasks.Skip(recordSkippedCount).ToList();
                // A full queryLimit means at least one more row exists. That row is dropped and
                // TotalCount is set to queryLimit, so 20 rows return with TotalCount 21. With no
                // limit (-1), this branch is never taken because a count can't be -1.
                if (sNew.Count() == queryLimit)
                {
                    sNew.RemoveAt(queryLimit - 1);
                    dcResponse.TotalCount = queryLimit;
                }
                else
                {
                    // Fewer rows than queryLimit means this is the last page, and TotalCount is
                    // the number of rows actually returned.
                    dcResponse.TotalCount = sNew.Count();
                }
                // Echoes the requested page size so the caller can compare it against TotalCount.
                dcResponse.GridLoadLimit = recordQueriedCount;
                foreach (var item in sNew)
                {
                    // Every row, with or without a submission, goes through the start-event
                    // converter, which handles both cases.
                    dcResponse.SubmissionsDCList.Add(StartEventConvertToDataContract(webApiContext, item));
                }
            }
            return dcResponse;
        }

        /// <summary>
        /// Fetches one submission with all related data and returns it only if the current user may
        /// see it.
        /// </summary>
        public SubmissionDC Get(IWebApiContext webApiContext, int submissionId)
        {
            // The access check compares SIDs against the logged-on user stub, so a missing user is
            // rejected before any query runs.
            if (webApiContext.CurrentLogonUserStub == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }

            // The ALL preload brings in the navigation data that both the access check and the
            // conversion read: user snapshot, history teams and members, main instance and
            // process.
            cf_submissions cf_s = cf_submissions.GetSubmissionById(webApiContext.AppContext, submissionId, SubmissionPreLoading.ALL);
            if (cf_s == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.SPECIFIED_ENTITY_NOT_FOUND);
            }

            // Access is granted when any of these holds: the submitter's SID is the user's; some
            // history row's team has an active member (no leave date) with that SID whose team
            // doesn't hide tasks or who holds team-admin rights; or the user has the
            // ViewSubmissions role on the submission's business process.
            if (cf_s.cf_user_snapshot.sid == webApiContext.CurrentLogonUserStub.SID || cf_s.worker_instance_history.Any(h => h.team != null && h.team.team_member.Any(m => m.cf_users.sid == webApiContext.CurrentLogonUserStub.SID && (m.leave_date == null) &&
            (!h.team.settings.HasFlag(TeamSettings.AdminHideTasks) || m.admin_rights.HasFlag(TeamAdminRights.ADMIN_TEAM)))) || LfFormsRoles.Current.IsUserInRole(webApiContext.AppContext,
                    FormsBusinessProcessRole.ViewSubmissions, cf_s.cf_bp_main_instances.cf_bp_processes.bp_id.Value))
            {
                return ConvertToDataContract(webApiContext, cf_s);
            }

            // Reached only when all three access tests fail. A missing submission was already
            // rejected above with a not-found error.
            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.SUBMISSION_REVEAL_DENIED);
        }

        /// <summary>
        /// Get dynamic filter criteria for cf_bp_worker_instance_history start events
        /// </summary>
        /// <param name="filterOr">whether to use or for combining criterias</param>
        /// <param name="filterByStepName">string containing step name to filter</param>
        /// <param name="filterByBPName">string containing process name to filter</param>
        /// <param name="filterByInstanceName">string containing instance name to filter</param>
        /// <param name="filterByInitiatorName">string containing user name to filter</param>
        /// <param name="lastQueryTime">string containing date</param>
        /// <param name="enableSearch">whether to apply filter or search criteria</param>
        protected Expression<Func<cf_bp_worker_instance_history, bool>> GetStartEventFilterCriteria(IWebApiContext webApiContext, bool filterOr, string filterByStepName,
            string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string filterBySubmitterName, string filterByTeamName, string teamIds, string lastQueryTime,
            bool enableSearch)
        {
            // Parses the comma-separated team ids. int.Parse throws FormatException on a
            // non-numeric entry, and duplicates collapse, so "3,3" yields one id.
            var teamIdList = String.IsNullOrWhiteSpace(teamIds) ? new HashSet<int>() : new HashSet<int>(teamIds.Split(',').Select(f => int.Parse(f)));
            // Start events never belong to a team, so any team filter excludes them entirely and
            // the merged list holds only team submissions.
            if (teamIdList.Count() > 0)
            {
                // Returns an always-false predicate, which makes the start-event query return
                // nothing.
                return (t => false);
            }
            // Matches history rows with no submission yet at a start-event step of sub-type
            // "none", outside processes of type "isp", whose main instance the current user
            // initiated by user id.
            Expression<Func<cf_bp_worker_instance_history, bool>> where = (t => t.submission == null && t.cf_bp_steps.step_type == "startEvent" && t.cf_bp_steps.step_sub_type == "none" && t.cf_bp_steps.cf_bp_processes.type != "isp" &&
                t.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == webApiContext.CurrentLogonUserStub.UserId);
            where = where.And(s => s.cf_bp_worker_instances.cf_bp_main_instances.status != 99 && s.cf_bp_steps.is_deleted != 1);

            // An unparsable lastQueryTime is ignored silently, so the result is the same as
            // passing no time at all.
            if (!String.IsNullOrEmpty(lastQueryTime))
            {
                DateTime lastQueryDateTime;
                // When it parses, only rows finished after that moment are kept, which supports
                // incremental refresh.
                if (DateTime.TryParse(lastQueryTime, out lastQueryDateTime))
                {
                    where = where.And(s => s.finish_date > lastQueryDateTime);
                }
            }

            // Search is added only if a BP, instance, initiator or step filter is given and
            // enableSearch is true. A team-name or submitter-only filter leaves the start-event
            // predicate unsearched.
            if (String.IsNullOrEmpty(filterByBPName)
            && String.IsNullOrEmpty(filterByInstanceName)
            && String.IsNullOrEmpty(filterByInitiatorName)
            && String.IsNullOrEmpty(filterByStepName)
            || !enableSearch)
            {
                return where;
            }

            where = where.And(GetSearchCriteria(webApiContext, filterOr, filterByStepName, filterByBPName, filterByInstanceName,
                    filterByInitiatorName, filterBySubmitterName, filterByTeamName, teamIdList));
            return where;
        }

        /// <summary>
        /// Get dynamic filter criteria for cf_bp_worker_instance_history
        /// </summary>
        /// <param name="filterOr">whether to use or for combining criterias</param>
        /// <param name="filterByStepName">string containing step name to filter</param>
        /// <param name="filterByBPName">string containing process name to filter</param>
        /// <param name="filterByInstanceName">string containing instance name to filter</param>
        /// <param name="filterByInitiatorName">string containing user name to filter</param>
        /// <param name="lastQueryTime">string containing date</param>
        /// <param name="enableSearch">whether to apply filter or search criteria</param>
        protected Expression<Func<cf_bp_worker_instance_history, bool>> GetFilterCriteria(IWebApiContext webApiContext, bool filterOr, string filterByStepName,
            string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string filterBySubmitterName, string filterByTeamName, string teamIds, string lastQueryTime,
            bool enableSearch)
        {
            // NONE mode short-circuits to an always-false predicate before any team or user
            // lookups run.
            if (_SubmissionQueryParameters.SubmissionPopulationMode == SubmissionListingMode.NONE)
            {
                return (s => false);
            }

            // Same parsing as the start-event filter. The count of distinct ids decides between
            // the personal path and the single-team path below.
            var teamIdList = String.IsNullOrWhiteSpace(teamIds) ? new HashSet<int>() : new HashSet<int>(teamIds.Split(',').Select(f => int.Parse(f)));

            // Keeps only history rows that carry a submission whose main instance still has its
            // submission data.
            Expression<Func<cf_bp_worker_instance_history, bool>> where = (s => s.submission != null && !s.submission.cf_bp_main_instances.submission_data_removed);

            // Zero ids, and also two or more ids, fall into the personal path. A multi-team list
            // therefore adds no team condition.
            if (teamIdList.Count() != 1) // Check if filtering by team. If so, we only want submissions that were routed to the team.
            {
                // A user can have several snapshot rows with the same SID. Every id is collected
                // into a list so the predicate becomes an IN test over all of them.
                List<int> userSnapshotList = webApiContext.AppContext.GetPersistenceContext().cf_user_snapshot.Where(s => s.sid == webApiContext.CurrentLogonUserStub.SID).Select(s => s.id).ToList();
                where = where.And(s => userSnapshotList.Contains(s.submission.user_snapshot_id));//Check users's authorized submissions
            }
            else
            {
                // The set has exactly one element here, so FirstOrDefault returns that id.
                int teamId = teamIdList.FirstOrDefault();
                var teamRepo = new TeamRepository(webApiContext.AppContext);
                var team = teamRepo.Find(teamId);

                // An unknown team id fails the whole request instead of returning an empty list.
                if (team == null) { throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TEAM_NOT_FOUND); }

                // A user who isn't an active member of a team that shows tasks, and isn't an
                // active team admin, may see only their own submissions within this team. Others
                // see all of the team's rows.
                if (!((!team.settings.HasFlag(TeamSettings.AdminHideTasks) && team.team_member.Any(m => m.leave_date == null && m.cf_users.sid == webApiContext.CurrentLogonUserStub.SID)) ||
                    team.team_member.Any(m => m.leave_date == null && m.admin_rights.HasFlag(TeamAdminRights.ADMIN_TEAM) && m.cf_users.sid == webApiContext.CurrentLogonUserStub.SID)))
                {
                    List<int> userSnapshotList = webApiContext.AppContext.GetPersistenceContext().cf_user_snapshot.Where(s => s.sid == webApiContext.CurrentLogonUserStub.SID).Select(s => s.id).ToList();
                    where = where.And(s => userSnapshotList.Contains(s.submission.user_snapshot_id));
                }

                where = where.And(s => s.team_id == teamId);
            }

            // For history rows the incremental cutoff applies to finish_date, while
            // GetFilterCriteriaWithLimit applies it to date_created.
            if (!String.IsNullOrEmpty(lastQueryTime))
            {
                DateTime lastQueryDateTime;
                if (DateTime.TryParse(lastQueryTime, out lastQueryDateTime))
                {
                    where = where.And(s => s.finish_date > lastQueryDateTime);
                }
            }

            where = where.And(s => s.cf_bp_worker_instances.cf_bp_main_instances.status != 99 && s.cf_bp_steps.is_deleted != 1);

            // Unlike the start-event version, team-name and submitter filters alone are enough to
            // trigger the search criteria here.
            if (String.IsNullOrEmpty(filterByBPName)
            && String.IsNullOrEmpty(filterByInstanceName)
            && String.IsNullOrEmpty(filterByInitiatorName)
            && String.IsNullOrEmpty(filterByStepName)
            && String.IsNullOrEmpty(filterByTeamName)
            && String.IsNullOrEmpty(filterBySubmitterName)
            || !enableSearch)
            {
                return where;
            }

            where = where.And(GetSearchCriteria(webApiContext, filterOr, filterByStepName, filterByBPName, filterByInstanceName,
                    filterByInitiatorName, filterBySubmitterName, filterByTeamName, teamIdList));
            return where;
        }

        /// <summary>
        /// Builds the search part of a history predicate. Each non-empty filter is either ANDed or
        /// ORed into one expression. Text comparisons lower-case both sides.
        /// </summary>
        protected Expression<Func<cf_bp_worker_instance_history, bool>> GetSearchCriteria(IWebApiContext webApiContext, bool filterOr, string filterByStepName,
            string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string filterBySubmitterName, string filterByTeamName,
            HashSet<int> teamIdList)
        {
            // The seed is the identity for the chosen operator: true for AND, false for OR. For
            // example, OR with step and BP filters gives false || step || bp, so a row needs only
            // one match.
            Expression<Func<cf_bp_worker_instance_history, bool>> where = (f => true);
            if (filterOr)
            {
                where = (f => false);
            }
            if (!String.IsNullOrEmpty(filterByStepName))
            {
                // The lowered value is captured by the closure below and sent as a query
                // parameter. The original argument is overwritten.
                filterByStepName = filterByStepName.ToLower();
                // Archived resume rows store their own step name. The archive's name is tested
                // when archived_worker_instnc_to_resume has a value, and the live step's name
                // otherwise.
                Expression<Func<cf_bp_worker_instance_history, bool>> filterByStepNameCriteria = (s => !s.archived_worker_instnc_to_resume.HasValue && s.cf_bp_steps.name.ToLower().Contains(filterByStepName)
                    || s.archived_worker_instnc_to_resume.HasValue && s.cf_bp_worker_instnc_to_resume_archive.step_name.ToLower().Contains(filterByStepName));
                if (filterOr)
                {
                    where = where.Or(filterByStepNameCriteria);
                }
                else
                {
                    where = where.And(filterByStepNameCriteria);
                }
            }

            if (!String.IsNullOrEmpty(filterByBPName))
            {
                filterByBPName = filterByBPName.ToLower();
                var bRepository = new BusinessProcessRepository(webApiContext.AppContext);
                // The business-process name must match exactly, ignoring case, and the process
                // must not be deleted. All process ids under matching processes are loaded into a
                // list that becomes an IN test.
                List<int> processIdList = bRepository.All.Where(bp => bp.is_deleted == 0 && bp.name.ToLower() == filterByBPName).SelectMany(bp => bp.cf_bp_processes.Select(p => p.process_id)).ToList();
                // An empty list, when no process matches, makes this criterion false for every
                // row.
                Expression<Func<cf_bp_worker_instance_history, bool>> filterByBPNameCriteria = (s => processIdList.Contains(s.cf_bp_worker_instances.cf_bp_main_instances.process_id));
                if (filterOr)
                {
                    where = where.Or(filterByBPNameCriteria);
                }
                else
                {
                    where = where.And(filterByBPNameCriteria);
                }
            }

            if (!String.IsNullOrEmpty(filterByInstanceName))
            {
                filterByInstanceName = filterByInstanceName.ToLower();
                Expression<Func<cf_bp_worker_instance_history, bool>> filterByInstanceNameCriteria = null;
                // With no step filter, the title is tested directly in the predicate. With a step
                // filter, matching instance ids are looked up first.
                if (String.IsNullOrEmpty(filterByStepName))
                {
                    filterByInstanceNameCriteria = (s => s.cf_bp_worker_instances.cf_bp_main_instances.title.ToLower().Contains(filterByInstanceName));
                }
                else
                {
                    var mainRepository = new MainInstanceRepository(webApiContext.AppContext);
                    // This is still an unexecuted query. Count() below runs it once as a COUNT and
                    // ToList() runs it again only in the small case.
                    IQueryable<int> instanceIdList = mainRepository.All.Where(i => i.title.ToLower().Contains(filterByInstanceName)).Select(i => i.bp_instance_id);

                    // For example, 6000 matching titles exceed the limit of 5000, so the title
                    // test stays inline instead of building a 6000-item IN list.
                    if (instanceIdList.Count() > INSTANCE_QUERY_LIMIT) //for perf issue
                    {
                        filterByInstanceNameCriteria = (s => s.cf_bp_worker_instances.cf_bp_main_instances.title.ToLower().Contains(filterByInstanceName));
                    }
                    else
                    {
                        // At or below the limit, the ids are loaded and matched against the worker
                        // instance's bp_instance_id.
                        List<int> instanceIds = instanceIdList.ToList();
                        filterByInstanceNameCriteria = (s => instanceIds.Contains(s.cf_bp_worker_instances.bp_instance_id));
                    }
                }

                if (filterOr)
                {
                    where = where.Or(filterByInstanceNameCriteria);
                }
                else
                {
                    where = where.And(filterByInstanceNameCriteria);
                }
            }

            if (!String.IsNullOrEmpty(filterByInitiatorName))
            {
                filterByInitiatorName = filterByInitiatorName.ToLower();
                // The initiator matches if either the display name or the login name of the main
                // instance's user snapshot contains the text.
                Expression<Func<cf_bp_worker_instance_history, bool>> filterByInitiatorNameCriteria = (s => s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname.ToLower().Contains(filterByInitiatorName)
                || s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username.ToLower().Contains(filterByInitiatorName));
                if (filterOr)
                {
                    where = where.Or(filterByInitiatorNameCriteria);
                }
                else
                {
                    where = where.And(filterByInitiatorNameCriteria);
                }

            }

            // The submitter filter applies only when exactly one team id is given. Otherwise the
            // argument is ignored.
            if (!String.IsNullOrEmpty(filterBySubmitterName) && teamIdList.Count() == 1) // filter only applied if team specified in filter
            {
                filterBySubmitterName = filterBySubmitterName.ToLower();
                // The submitter matches on display name or username of the submission's user
                // snapshot.
                Expression<Func<cf_bp_worker_instance_history, bool>> filterBySubmitterNameCriteria = (s => s.submission != null && s.submission.cf_user_snapshot.displayname.ToLower().Contains(filterBySubmitterName) || s.submission.cf_user_snapshot.username.ToLower().Contains(filterBySubmitterName));
                if (filterOr)
                {
                    where = where.Or(filterBySubmitterNameCriteria);
                }
                else
                {
                    where = where.And(filterBySubmitterNameCriteria);
                }
            }

            // The team-name filter applies only when no team ids are given. When ids are present
            // they take precedence.
            if (!String.IsNullOrEmpty(filterByTeamName) && teamIdList.Count() == 0)
            {
                filterByTeamName = filterByTeamName.ToLower();
                var teamsRepo = new TeamRepository(webApiContext.AppContext);
                // The team-name lookup is restricted to the current user's tenant and matches
                // teams whose name contains the text.
                IEnumerable<int> teamIdsFromNameFilter = teamsRepo.GetTeamsByFilter(f => f.name.ToLower().Contains(filterByTeamName) && f.tenant_id == webApiContext.CurrentLogonUserStub.TenantId).Select(t => t.id); // Get teamIds that match name criteria

                var submissionHistory = new WorkerInstanceHistoryRepository(webApiContext.AppContext);
                // Loads the submission ids of every history row assigned to a matching team, then
                // matches rows by submission_id. No matching team gives an empty list, so the
                // criterion is false.
                var submissionIdsFromTeamFilter = submissionHistory.AllIncluding().Where(h => h.submission_id != null && h.team_id != null && teamIdsFromNameFilter.Contains((int)h.team_id)).Select(h => h.submission_id).ToList();
                Expression<Func<cf_bp_worker_instance_history, bool>> filterByTeamNameCriteria = (s => submissionIdsFromTeamFilter.Contains(s.submission_id));
                if (filterOr)
                {
                    where = where.Or(filterByTeamNameCriteria);
                }
                else
                {
                    where = where.And(filterByTeamNameCriteria);
                }
            }

            return where;
        }

        /// <summary>
        /// Builds a predicate directly over cf_submissions with the same ownership, team, date and
        /// search rules as GetFilterCriteria, plus filtering by listing mode. Its instance-title
        /// filter is always inline.
        /// </summary>
        protected Expression<Func<cf_submissions, bool>> GetFilterCriteriaWithLimit(IWebApiContext webApiContext, bool filterOr, string filterByStepName,
            string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string filterBySubmitterName, string filterByTeamName, string teamIds,
            string lastQueryTime)
        {
            // NONE mode returns an always-false predicate before any team or user lookups run.
            if (_SubmissionQueryParameters.SubmissionPopulationMode == SubmissionListingMode.NONE)
            {
                return (s => false);
            }

            // Comma-separated ids parsed into a set. A bad entry throws FormatException and
            // duplicates count once.
            var teamIdList = String.IsNullOrWhiteSpace(teamIds) ? new HashSet<int>() : new HashSet<int>(teamIds.Split(',').Select(f => int.Parse(f)));

            // Only form submissions attached to a main instance are eligible. Data submissions are
            // excluded by the type test.
            Expression<Func<cf_submissions, bool>> where = (s => s is cf_form_submissions && ((cf_form_submissions)s).cf_bp_main_instances != null);

            // Zero or several team ids take the personal path: own submissions that have at least
            // one history row.
            if (teamIdList.Count() != 1) // Check if filtering by team. If so, we only want submissions that were routed to the team.
            {
                IList<int> userSnapshotList;
                // The snapshot ids are read through a short-lived context that is disposed before
                // the main query runs. The ids are already in a list by then.
                using (var dbContext = new GeneralEntityContext(webApiContext.AppContext))
                {
                    userSnapshotList = dbContext.cf_user_snapshot.Where(s => s.sid == webApiContext.CurrentLogonUserStub.SID).Select(s => s.id).ToList();
                }
                where = where.And(s => userSnapshotList.Contains(s.user_snapshot_id) && s.worker_instance_history.FirstOrDefault() != null);//Check users's authorized submissions
            }
            else
            {
                // Exactly one id is present, so this is that id.
                int teamId = teamIdList.FirstOrDefault();
                var teamRepo = new TeamRepository(webApiContext.AppContext);
                var team = teamRepo.Find(teamId);

                if (team == null) { throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TEAM_NOT_FOUND); }

                // Same visibility rule as GetFilterCriteria: without active membership in a team
                // that shows tasks, or active team-admin rights, the user is limited to their own
                // submissions.
                if (!((!team.settings.HasFlag(TeamSettings.AdminHideTasks) && team.team_member.Any(m => m.leave_date == null && m.cf_users.sid == webApiContext.CurrentLogonUserStub.SID)) ||
                    team.team_member.Any(m => m.leave_date == null && m.admin_rights.HasFlag(TeamAdminRights.ADMIN_TEAM) && m.cf_users.sid == webApiContext.CurrentLogonUserStub.SID)))
                {
                    IList<int> userSnapshotList;
                    using (var dbContext = new GeneralEntityContext(webApiContext.AppContext))
                    {
                        userSnapshotList = dbContext.cf_user_snapshot.Where(s => s.sid == webApiContext.CurrentLogonUserStub.SID).Select(s => s.id).ToList();
                    }
                    where = where.And(s => userSnapshotList.Contains(s.user_snapshot_id));//Check users's authorized submissions
                }

                where = where.And(s => s.worker_instance_history.FirstOrDefault() != null && s.worker_instance_history.FirstOrDefault().team_id == teamId);//Check team assignments
            }

            // The mode narrows results only when it isn't ALL and doesn't carry both START and
            // USERTASK. If both flags are set, no mode condition is added.
            if (_SubmissionQueryParameters.SubmissionPopulationMode != SubmissionListingMode.ALL)
            {
                // With only one flag set, the criterion ORs together just the selected step kinds.
                // With neither flag set, it stays false and nothing matches.
                if (!_SubmissionQueryParameters.SubmissionPopulationMode.HasFlag(SubmissionListingMode.START)
                    || !_SubmissionQueryParameters.SubmissionPopulationMode.HasFlag(SubmissionListingMode.USERTASK))
                {
                    //one selected
                    Expression<Func<cf_submissions, bool>> modeCriteria = (s => false);
                    // START keeps submissions made on a start-event step. USERTASK keeps every
                    // other step type.
                    if (_SubmissionQueryParameters.SubmissionPopulationMode.HasFlag(SubmissionListingMode.START))
                    {
                        modeCriteria = modeCriteria.Or(s => s is cf_form_submissions && ((cf_form_submissions)s).cf_bp_step_form_mapping.cf_bp_steps.step_type == "startEvent");
                    }
                    if (_SubmissionQueryParameters.SubmissionPopulationMode.HasFlag(SubmissionListingMode.USERTASK))
                    {
                        modeCriteria = modeCriteria.Or(s => s is cf_form_submissions && ((cf_form_submissions)s).cf_bp_step_form_mapping.cf_bp_steps.step_type != "startEvent");
                    }
                    where = where.And(modeCriteria);
                }
            }

            // The incremental cutoff applies to the submission's creation time and is skipped when
            // the string doesn't parse.
            if (!String.IsNullOrEmpty(lastQueryTime))
            {
                DateTime lastQueryDateTime;
                if (DateTime.TryParse(lastQueryTime, out lastQueryDateTime))
                {
                    where = where.And(s => s.date_created > lastQueryDateTime);
                }
            }

            where = where.And(s => s.cf_bp_main_instances.status != 99 && ((cf_form_submissions)s).cf_bp_step_form_mapping.cf_bp_steps.is_deleted != 1);

            // With no search filter at all, the ownership, team, mode and date predicate is
            // returned as is.
            if (String.IsNullOrEmpty(filterByBPName)
                && String.IsNullOrEmpty(filterByInstanceName)
                && String.IsNullOrEmpty(filterByInitiatorName)
                && String.IsNullOrEmpty(filterByStepName)
                && String.IsNullOrEmpty(filterByTeamName)
                && String.IsNullOrEmpty(filterBySubmitterName))
            {
                return where;
            }

            // Identity seed for the conjunction: true for AND, false for OR. The combined result
            // is ANDed onto the base predicate at the end, so OR mode still keeps the ownership
            // checks.
            Expression<Func<cf_submissions, bool>> whereConjunction = (s => true);
            if (filterOr)
            {
                whereConjunction = (f => false);
            }
            // Step name is taken from the form submission's step mapping, with no archived-step
            // fallback.
            if (!String.IsNullOrEmpty(filterByStepName))
            {
                filterByStepName = filterByStepName.ToLower();
                Expression<Func<cf_submissions, bool>> filterByStepNameCriteria = (s => s is cf_form_submissions && ((cf_form_submissions)s).cf_bp_step_form_mapping.cf_bp_steps.name.ToLower().Contains(filterByStepName));
                if (filterOr)
                {
                    whereConjunction = whereConjunction.Or(filterByStepNameCriteria);
                }
                else
                {
                    whereConjunction = whereConjunction.And(filterByStepNameCriteria);
                }
            }

            if (!String.IsNullOrEmpty(filterByBPName))
            {
                filterByBPName = filterByBPName.ToLower();
                IEnumerable<int> processIdList;
                // The context created here is disposed without being used. The repository reads
                // through webApiContext.AppContext.
                using (var dbContext = new GeneralEntityContext(webApiContext.AppContext))
                {
                    var bRepository = new BusinessProcessRepository(webApiContext.AppContext);
                    processIdList = bRepository.All.Where(bp => bp.is_deleted == 0 && bp.name.ToLower() == filterByBPName).SelectMany(bp => bp.cf_bp_processes.Select(p => p.process_id)).ToList();
                }
                Expression<Func<cf_submissions, bool>> filterByBPNameCriteria = (s => processIdList.Contains(s.cf_bp_main_instances.process_id));
                if (filterOr)
                {
                    whereConjunction = whereConjunction.Or(filterByBPNameCriteria);
                }
                else
                {
                    whereConjunction = whereConjunction.And(filterByBPNameCriteria);
                }
            }

            // The title is always tested inline here. There is no id pre-lookup and no size limit.
            if (!String.IsNullOrEmpty(filterByInstanceName))
            {
                filterByInstanceName = filterByInstanceName.ToLower();
                Expression<Func<cf_submissions, bool>> filterByInstanceNameCriteria = (s => s.cf_bp_main_instances.title.ToLower().Contains(filterByInstanceName));
                if (filterOr)
                {
                    whereConjunction = whereConjunction.Or(filterByInstanceNameCriteria);
                }
                else
                {
                    whereConjunction = whereConjunction.And(filterByInstanceNameCriteria);
                }
            }

            if (!String.IsNullOrEmpty(filterByInitiatorName))
            {
                filterByInitiatorName = filterByInitiatorName.ToLower();
                Expression<Func<cf_submissions, bool>> filterByInitiatorNameCriteria = (s => s.cf_bp_main_instances.cf_user_snapshot.displayname.ToLower().Contains(filterByInitiatorName)
                || s.cf_bp_main_instances.cf_user_snapshot.username.ToLower().Contains(filterByInitiatorName));
                if (filterOr)
                {
                    whereConjunction = whereConjunction.Or(filterByInitiatorNameCriteria);
                }
                else
                {
                    whereConjunction = whereConjunction.And(filterByInitiatorNameCriteria);
                }

            }

            // As in GetSearchCriteria, the submitter filter needs exactly one team id.
            if (!String.IsNullOrEmpty(filterBySubmitterName) && teamIdList.Count() == 1) // filter only applied if team specified in filter
            {
                filterBySubmitterName = filterBySubmitterName.ToLower();
                Expression<Func<cf_submissions, bool>> filterBySubmitterNameCriteria = (s => s.cf_user_snapshot.displayname.ToLower().Contains(filterBySubmitterName) || s.cf_user_snapshot.username.ToLower().Contains(filterBySubmitterName));
                if (filterOr)
                {
                    whereConjunction = whereConjunction.Or(filterBySubmitterNameCriteria);
                }
                else
                {
                    whereConjunction = whereConjunction.And(filterBySubmitterNameCriteria);
                }
            }

            // The team-name filter needs an empty team id list and is limited to the current
            // tenant.
            if (!String.IsNullOrEmpty(filterByTeamName) && teamIdList.Count() == 0)
            {
                filterByTeamName = filterByTeamName.ToLower();
                var teamsRepo = new TeamRepository(webApiContext.AppContext);
                IEnumerable<int> teamIdsFromNameFilter = teamsRepo.GetTeamsByFilter(f => f.name.ToLower().Contains(filterByTeamName) && f.tenant_id == webApiContext.CurrentLogonUserStub.TenantId).Select(t => t.id); // Get teamIds that match name criteria

                var submissionHistory = new WorkerInstanceHistoryRepository(webApiContext.AppContext);
                var submissionIdsFromTeamFilter = submissionHistory.AllIncluding().Where(h => h.submission_id != null && h.team_id != null && teamIdsFromNameFilter.Contains((int)h.team_id)).Select(h => h.submission_id).ToList();
                Expression<Func<cf_submissions, bool>> filterByTeamNameCriteria = (s => submissionIdsFromTeamFilter.Contains(s.submission_id));
                if (filterOr)
                {
                    whereConjunction = whereConjunction.Or(filterByTeamNameCriteria);
                }
                else
                {
                    whereConjunction = whereConjunction.And(filterByTeamNameCriteria);
                }
            }
            where = where.And(whereConjunction);
            // The final predicate is the base restrictions ANDed with the search conjunction.
            return where;
        }

        /// <summary>
        /// Runs the actual entity framework query.
        /// </summary>
        private IEnumerable<cf_submissions> GetViewListQuery(Expression<Func<cf_submissions, bool>> where, IEntityContext appContext,
            int recordQueriedCount, int recordSkippedCount, string sortby, string lastQueryTime, string thenby, LfFormsUser currentLogonUser)
        {
            // Default preloading components are passed, so DoViewQuery decides which relations to
            // load.
            InstancePreLoadingComponents propertyLoadingComps = new InstancePreLoadingComponents();
            // Sort parameters come from GetSortingMode, so unknown strings fall back to finish
            // date descending.
            dynamic sortKey = GetSortingMode(sortby, currentLogonUser);
            dynamic sortKeyThen = GetSortingMode(string.IsNullOrEmpty(sortby) ? sortby : thenby, currentLogonUser);

            // Unlike the paged Get, skip and take are passed straight to the database query here.
            return _SubmissionQueryObject.DoViewQuery(where, sortKey.SortKey, sortKey.SortDirection, sortKeyThen.SortKey, sortKeyThen.SortDirection, recordQueriedCount, recordSkippedCount, propertyLoadingComps, appContext);
        }

        /// <summary>
        /// Sort the tasks and take the top records.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public static IEnumerable<cf_bp_worker_instance_history> GetCompletedTasks<T, TThen>(IEnumerable<cf_bp_worker_instance_history> completedTasks,
            QuerySortParameter<cf_bp_worker_instance_history, T> tSort,
            QuerySortParameter<cf_bp_worker_instance_history, TThen> tSortThen, int recordQueriedCount)
        {
            // Sort by the primary sort key and direction.
            IOrderedEnumerable<cf_bp_worker_instance_history> sorting = null;
            // The key expressions are compiled to delegates because this ordering runs in memory
            // over the merged lists, not in SQL.
            if (tSort.SortDirection == SortDirection.ASCENDING)
            {
                sorting = completedTasks.OrderBy(tSort.SortKey.Compile());
            }
            else
            {
                sorting = completedTasks.OrderByDescending(tSort.SortKey.Compile());
            }

            // Then sorted by the sortKeyThen
            if (tSortThen.SortKey != null && tSortThen.SortKey.ToString() != tSort.SortKey.ToString())
            {
                // This secondary ordering runs only when a second key exists and its expression
                // text differs from the primary's. A repeated key such as finish_date twice is
                // applied once.
                if (tSortThen.SortDirection == SortDirection.ASCENDING)
                {
                    sorting = sorting.ThenBy(tSortThen.SortKey.Compile());
                }
                else
                {
                    sorting = sorting.ThenByDescending(tSortThen.SortKey.Compile());
                }
            }

            // Slice the top N records after sorted
            return recordQueriedCount != -1 ? sorting.Take(recordQueriedCount) : sorting;
        }


        /// <summary>
        /// Pack Initiator Data in sortable format
        /// </summary>
        /// <param name="currentLogonUser"></param>
        private Expression<Func<cf_bp_worker_instance_history, string>> SortByInitiator(LfFormsUser currentLogonUser)
        {
            // Builds a string key for ordering by initiator. The current user's rows begin with
            // three spaces when the display name also matches, or with " !" plus a space when only
            // the user id matches. Other users begin with " !!". A missing snapshot gives "!".
            // Under ordinal order a space sorts before '!'. For example, the current user with
            // display name X gives "    X" and another user Y gives " !! Y".
            return (s => s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot != null ? " " +
                    ((s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == currentLogonUser.UserId) ? " " + (s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname == currentLogonUser.DisplayName ? " " : "!") : "!!")
                    + (string.IsNullOrEmpty(s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname) ? (string.IsNullOrEmpty(s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username) ? "" : " " + s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username) : s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.ANONYMOUS ? "!1" + Resources.STR_ANONYMOUS :
                                s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.SCHEDULED ? "!2" + Resources.STR_SCHEDULED :
                                s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.WORKFLOW ? "!3" + Resources.STR_LF_WORKFLOW_DISPLAY_NAME :
                                s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.EVERYONE ? Resources.STR_EVERYONE :
                                s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.SYSTEM ? Resources.STR_SYSTEM :
                                    " " + s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname)
                    : "!"
            );
        }

        /// <summary>
        /// Same key layout as SortByInitiator, built from the submission's snapshot instead of the
        /// main instance's initiator. Built-in anonymous, scheduled and workflow users get "!1",
        /// "!2" and "!3" before their resource names.
        /// </summary>
        private Expression<Func<cf_bp_worker_instance_history, string>> SortBySubmitter(LfFormsUser currentLogonUser)
        {
            return (s => s.submission.cf_user_snapshot != null ? " " +
                    ((s.submission.cf_user_snapshot.user_id == currentLogonUser.UserId) ? " " + (s.submission.cf_user_snapshot.displayname == currentLogonUser.DisplayName ? " " : "!") : "!!")
                    + (string.IsNullOrEmpty(s.submission.cf_user_snapshot.displayname) ? (string.IsNullOrEmpty(s.submission.cf_user_snapshot.username) ? "" : " " + s.submission.cf_user_snapshot.username) : s.submission.cf_user_snapshot.user_id == BuiltInUsers.ANONYMOUS ? "!1" + Resources.STR_ANONYMOUS :
                                s.submission.cf_user_snapshot.user_id == BuiltInUsers.SCHEDULED ? "!2" + Resources.STR_SCHEDULED :
                                s.submission.cf_user_snapshot.user_id == BuiltInUsers.WORKFLOW ? "!3" + Resources.STR_LF_WORKFLOW_DISPLAY_NAME :
                                s.submission.cf_user_snapshot.user_id == BuiltInUsers.EVERYONE ? Resources.STR_EVERYONE :
                                s.submission.cf_user_snapshot.user_id == BuiltInUsers.SYSTEM ? Resources.STR_SYSTEM :
                                    " " + s.submission.cf_user_snapshot.displayname)
                    : "!"
            );
        }

        /// <summary>
        /// Get sorting parameter based on the sorting string
        /// </summary>
        /// <param name="sortingStr"></param>
        /// <param name="currentLogonUser"></param>
        private IQuerySortParameter GetSortingMode(string sortingStr, LfFormsUser currentLogonUser)
        {
            // Maps a sort string to a key expression and direction over history rows. Names end in
            // "_asc" or "_des", and any unlisted value, including null, uses the default branch.
            switch (sortingStr)
            {
                case "date_completed_asc":
                    // Completion date ordering. Null finish dates keep their own place according
                    // to the comparer in use.
                    return new QuerySortParameter<cf_bp_worker_instance_history, DateTime?> { SortKey = mi => mi.finish_date, SortDirection = SortDirection.ASCENDING };
                case "date_completed_des":
                    return new QuerySortParameter<cf_bp_worker_instance_history, DateTime?> { SortKey = mi => mi.finish_date, SortDirection = SortDirection.DESCENDING };
                case "process_asc":
                    // Ordering by the business process name reached through the main instance and
                    // its process.
                    return new QuerySortParameter<cf_bp_worker_instance_history, string> { SortKey = mi => mi.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.cf_business_processes.name, SortDirection = SortDirection.ASCENDING };
                case "process_des":
                    return new QuerySortParameter<cf_bp_worker_instance_history, string> { SortKey = mi => mi.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.cf_business_processes.name, SortDirection = SortDirection.DESCENDING };
                case "startedby_asc":
                    // The initiator key comes from SortByInitiator, which closes over the current
                    // user.
                    return new QuerySortParameter<cf_bp_worker_instance_history, string> { SortKey = SortByInitiator(currentLogonUser), SortDirection = SortDirection.ASCENDING };
                case "startedby_des":
                    return new QuerySortParameter<cf_bp_worker_instance_history, string> { SortKey = SortByInitiator(currentLogonUser), SortDirection = SortDirection.DESCENDING };
                // "initiator_asc" is only used for the team sorting tie break
                case "initiator_asc":
                    // This simpler initiator key matches by SID instead of user id and falls back
                    // to username when the display name is null. It has only an ascending form.
                    return new QuerySortParameter<cf_bp_worker_instance_history, string> { SortKey = mi => (mi.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.sid == currentLogonUser.SID ? " " + (mi.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname == currentLogonUser.DisplayName ? " " : "!") : "!!") + (mi.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname != null ? mi.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname : mi.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username), SortDirection = SortDirection.ASCENDING };
                case "team_asc":
                    // Orders by the team of the submission's first history row. Rows without a
                    // submission, history or team get "!", and named teams get a leading space.
                    return new QuerySortParameter<cf_bp_worker_instance_history, string> {
                        SortKey = mi => mi.submission == null ? "!"
                            : mi.submission.worker_instance_history.FirstOrDefault() == null ? "!"
                            : mi.submission.worker_instance_history.FirstOrDefault().team == null ? "!"
                            : " " + mi.submission.worker_instance_history.FirstOrDefault().team.name,
                        SortDirection = SortDirection.ASCENDING
                    };
                case "priority_des":
                    // Start-event rows have no submission, so they use the history row's
                    // current_priority.
                    return new QuerySortParameter<cf_bp_worker_instance_history, byte> { SortKey = s => s.submission != null ? s.submission.priority : s.current_priority, SortDirection = SortDirection.DESCENDING };
                case "duedate_des":
                    // Archived resume rows use the archive's due date. Otherwise a null due date
                    // becomes DateTime.MaxValue, so undated rows come first in this descending
                    // order.
                    return new QuerySortParameter<cf_bp_worker_instance_history, DateTime?> { SortKey = s => s.cf_bp_worker_instnc_to_resume_archive != null ? s.cf_bp_worker_instnc_to_resume_archive.due_date : (s.due_date ?? DateTime.MaxValue), SortDirection = SortDirection.DESCENDING };
                case "duedate_asc":
                    // Ascending with the same key, so undated rows, mapped to DateTime.MaxValue,
                    // come last.
                    return new QuerySortParameter<cf_bp_worker_instance_history, DateTime?> { SortKey = s => s.cf_bp_worker_instnc_to_resume_archive != null ? s.cf_bp_worker_instnc_to_resume_archive.due_date : (s.due_date ?? DateTime.MaxValue), SortDirection = SortDirection.ASCENDING };
                case "stepname_asc":
                    // With a submission, the step name comes from the resume archive if present,
                    // else the form submission's step mapping, else "". Without a submission, the
                    // history row's own step name is used.
                    return new QuerySortParameter<cf_bp_worker_instance_history, string> { SortKey = s => s.submission != null ? (s.cf_bp_worker_instnc_to_resume_archive != null ? s.cf_bp_worker_instnc_to_resume_archive.step_name : s.submission is cf_form_submissions ? (s.submission as cf_form_submissions).cf_bp_step_form_mapping.cf_bp_steps.name : "") : s.cf_bp_steps.name, SortDirection = SortDirection.ASCENDING };
                case "taskowner_asc":
                    // Task owner ordering is the submitter key from SortBySubmitter.
                    return new QuerySortParameter<cf_bp_worker_instance_history, string> { SortKey = SortBySubmitter(currentLogonUser), SortDirection = SortDirection.ASCENDING };
                default:
                    // Default ordering is newest completion first, the same as
                    // "date_completed_des".
                    return new QuerySortParameter<cf_bp_worker_instance_history, DateTime?> { SortKey = mi => mi.finish_date, SortDirection = SortDirection.DESCENDING };
            }
        }

        /// <summary>
        /// Conversion delegates are built on first use and cached per instance. They keep the
        /// context and field selection of the first call.
        /// </summary>
        private Func<cf_submissions, SubmissionDC> DataContractFunction;
        private Func<cf_bp_worker_instance_history, SubmissionDC> StartEventDataContractFunction;

        /// <summary>
        /// Builds a delegate that maps a cf_submissions entity to a SubmissionDC. Each field
        /// selection is checked once while building, and only the chosen assignments are chained
        /// into one multicast Action that runs per row.
        /// </summary>
        private Func<cf_submissions, SubmissionDC> DataContractFunctionGenerator(IWebApiContext webApiContext)
        {
            // A no-op start. Each += adds an assignment, and the multicast delegate runs them in
            // the order they were added.
            Action<cf_submissions, SubmissionDC> actionBuilder = (submission, cf_s) => { };

            // A throwaway instance used only so IsSelected can receive property-access lambdas.
            var sDC = new SubmissionDC();

            string userTimeZoneId = null;
            // Payment history is converted through the payment-history service with this request's
            // context.
            if (_FieldSelector.IsSelected(() => sDC.paymentHistory))
            {
                actionBuilder += (cf_s, submission) => submission.paymentHistory = _PaymentHistoryServices.ConvertToDataContract(cf_s.cf_payment_history, webApiContext);
            }
            if (_FieldSelector.IsSelected(() => sDC.Id))
            {
                actionBuilder += (cf_s, submission) => submission.Id = cf_s.submission_id;
            }
            if (_FieldSelector.IsSelected(() => sDC.Status))
            {
                actionBuilder += (cf_s, submission) => submission.Status = (SubmissionStatus)cf_s.status;
            }
            // Unselected Action, Comment, DraftEmail and IpAddress fields are set to the literal
            // "__NA" instead of staying null.
            if (_FieldSelector.IsSelected(() => sDC.Action))
            {
                actionBuilder += (cf_s, submission) => submission.Action = cf_s.action;
            }
            else
            {
                actionBuilder += (cf_s, submission) => submission.Action = "__NA";
            }
            if (_FieldSelector.IsSelected(() => sDC.Comment))
            {
                actionBuilder += (cf_s, submission) => submission.Comment = cf_s.comment;
            }
            else
            {
                actionBuilder += (cf_s, submission) => submission.Comment = "__NA";
            }
            // The step is skipped when no step service exists, which is the case for the
            // constructors without an IWebApiContext.
            if (_FieldSelector.IsSelected(() => sDC.Step) && _StepServices != null)
            {
                actionBuilder += (cf_s, submission) =>
                {
                    // Form submissions reach their step through the step-form mapping, and data
                    // submissions hold the step directly. A missing link leaves Step unset.
                    if (cf_s is cf_form_submissions formSubmission)
                    {
                        if (formSubmission.cf_bp_step_form_mapping != null && formSubmission.cf_bp_step_form_mapping.cf_bp_steps != null)
                        {
                            submission.Step = _StepServices.ConvertToDataContract(formSubmission.cf_bp_step_form_mapping.cf_bp_steps);
                        }
                    }
                    else if (cf_s is cf_data_submissions dataSubmission)
                    {
                        if (dataSubmission.cf_bp_steps != null)
                        {
                            submission.Step = _StepServices.ConvertToDataContract(dataSubmission.cf_bp_steps);
                        }
                    }
                };
            }

            // The process id is read from whichever concrete submission type the entity is. Other
            // types leave it unset.
            if (_FieldSelector.IsSelected(() => sDC.ProcessId))
            {
                actionBuilder += (cf_s, submission) =>
                {
                    if (cf_s is cf_form_submissions formSubmission)
                    {
                        submission.ProcessId = formSubmission.process_id;
                    }
                    else if (cf_s is cf_data_submissions dataSubmission)
                    {
                        submission.ProcessId = dataSubmission.process_id;
                    }
                };
            }

            // Form-only fields collect in a separate delegate. The final step of actionBuilder
            // calls it only for cf_form_submissions.
            Action<cf_form_submissions, SubmissionDC> formActionBuilder = (cf_s, submission) => { };
            if (_FieldSelector.IsSelected(() => sDC.FormId))
            {
                // An explicit form_id wins. Otherwise the form comes from the step mapping.
                formActionBuilder += (cf_s, submission) => submission.FormId = cf_s.form_id ?? cf_s.cf_bp_step_form_mapping.form_id;
            }
            if (_FieldSelector.IsSelected(() => sDC.DraftName))
            {
                formActionBuilder += (cf_s, submission) => submission.DraftName = cf_s.draft_name;
            }
            if (_FieldSelector.IsSelected(() => sDC.DraftEmail))
            {
                formActionBuilder += (cf_s, submission) => submission.DraftEmail = cf_s.draft_email;
            }
            else
            {
                formActionBuilder += (cf_s, submission) => submission.DraftEmail = "__NA";
            }
            if (_FieldSelector.IsSelected(() => sDC.IsDraft))
            {
                // IsDraft is true exactly when draft_email is not null.
                formActionBuilder += (cf_s, submission) => submission.IsDraft = cf_s.draft_email != null;
            }
            if (_FieldSelector.IsSelected(() => sDC.CreatedBy))
            {
                // Snapshot conversion goes through the shared cached user converter instead of a
                // service owned by this class.
                actionBuilder += (cf_s, submission) => submission.CreatedBy = QuaraZo.SharedServices.CachedDataContractServices.UserContractCachedConverter.Current.GetSnapshotDC(cf_s.cf_user_snapshot);
            }
            if (_FieldSelector.IsSelected(() => sDC.DateCreated))
            {
                if (userTimeZoneId == null)
                {
                    userTimeZoneId = webApiContext.CurrentLogonUserStub.GetTimeZone().Id;
                }

                // The creation date is localized through the current user stub captured from the
                // first call's context.
                Action<cf_submissions, SubmissionDC> dateCreatedBuilder = (cf_s, submission) =>
                {
                    submission.DateCreated = webApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_s.date_created);
                };
                actionBuilder += dateCreatedBuilder;
            }
            // The main instance is included only when both the field is selected and the instance
            // service exists, and only if the entity has a main instance.
            if (_FieldSelector.IsSelected(() => sDC.MainInstance) && _InstanceQueryService != null)
            {
                actionBuilder += (cf_s, submission) => { if (cf_s.cf_bp_main_instances != null) { submission.MainInstance = _InstanceQueryService.QuickConvertToDataContract(cf_s.cf_bp_main_instances); } };
            }
            if (_FieldSelector.IsSelected(() => sDC.WorkerInstanceHistory) && _WorkerInstanceHistoryService != null)
            {
                // Uses the submission's own history row. A null row leaves WorkerInstanceHistory
                // unset.
                actionBuilder += (cf_s, submission) => { var workerHistory = cf_s.submission_worker_instance_history; if (workerHistory != null) { submission.WorkerInstanceHistory = _WorkerInstanceHistoryService.ConvertToDataContract(workerHistory); } };
            }
            if (_FieldSelector.IsSelected(() => sDC.Priority))
            {
                actionBuilder += (cf_s, submission) => submission.Priority = cf_s.priority;
            }
            if (_FieldSelector.IsSelected(() => sDC.IpAddress))
            {
                actionBuilder += (cf_s, submission) => submission.IpAddress = cf_s.ip_address;
            }
            else
            {
                actionBuilder += (cf_s, submission) => submission.IpAddress = "__NA";
            }
            if (_FieldSelector.IsSelected(() => sDC.WorkerResumeArchive) && _WorkerResumeArchiveService != null)
            {
                // The resume archive is reached through the submission's history row. Either link
                // being null leaves the field unset.
                actionBuilder += (cf_s, submission) => { if (cf_s.submission_worker_instance_history != null) { var resumeArchive = cf_s.submission_worker_instance_history.cf_bp_worker_instnc_to_resume_archive; if (resumeArchive != null) { submission.WorkerResumeArchive = _WorkerResumeArchiveService.ConvertToDataContract(webApiContext, resumeArchive); } } };
            }
            if (_FieldSelector.IsSelected(() => sDC.StepStartTime))
            {
                if (userTimeZoneId == null)
                {
                    userTimeZoneId = webApiContext.CurrentLogonUserStub.GetTimeZone().Id;
                }

                actionBuilder += (cf_s, submission) =>
                {
                    // Rows without a step start date leave StepStartTime at its default.
                    if (cf_s.step_start_date.HasValue)
                    {
                        submission.StepStartTime = webApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_s.step_start_date.Value);
                    }
                };
            }

            // Added last, so form-only fields are written after all common fields.
            actionBuilder += (cf_s, submission) =>
            {
                if (cf_s is cf_form_submissions)
                {
                    // call form action builder for form submission
                    formActionBuilder(cf_s as cf_form_submissions, submission);
                }
            };

            // Each call creates a fresh SubmissionDC and runs the chained assignments on it.
            return (s) =>
            {
                var submission = new SubmissionDC();
                actionBuilder(s, submission);
                return submission;
            };
        }

        /// <summary>
        /// Build action to convert to data contract
        /// </summary>
        /// <param name="webApiContext"></param>
        private Func<cf_bp_worker_instance_history, SubmissionDC> StartEventDataContractFunctionGenerator(IWebApiContext webApiContext)
        {
            // Builds the history-row converter used by the paged Get. Rows may lack a submission,
            // so each assignment has a fallback. For example, a start event gets Id -1, Status 0,
            // Action "" and FormId -1.
            Action<cf_bp_worker_instance_history, SubmissionDC> actionBuilder = (submission, cf_s) => { };

            var sDC = new SubmissionDC();

            string userTimeZoneId = null;
            if (_FieldSelector.IsSelected(() => sDC.paymentHistory))
            {
                // Payment history is null when the row has no submission or the submission has no
                // payment history.
                actionBuilder += (cf_s, submission) => submission.paymentHistory = cf_s.submission != null && cf_s.submission.cf_payment_history != null ? _PaymentHistoryServices.ConvertToDataContract(cf_s.submission.cf_payment_history, webApiContext) : null;
            }
            if (_FieldSelector.IsSelected(() => sDC.Id))
            {
                // A history row without a submission id maps to Id -1.
                actionBuilder += (cf_s, submission) => submission.Id = !cf_s.submission_id.HasValue ? -1 : cf_s.submission_id.Value;
            }
            if (_FieldSelector.IsSelected(() => sDC.Status))
            {
                actionBuilder += (cf_s, submission) => submission.Status = cf_s.submission != null ? (SubmissionStatus)cf_s.submission.status : 0;
            }
            if (_FieldSelector.IsSelected(() => sDC.Action))
            {
                actionBuilder += (cf_s, submission) => submission.Action = cf_s.submission != null ? cf_s.submission.action : "";
            }
            else
            {
                actionBuilder += (cf_s, submission) => submission.Action = "__NA";
            }
            if (_FieldSelector.IsSelected(() => sDC.Comment))
            {
                // A missing submission yields "__NA" for Comment even when the field is selected.
                actionBuilder += (cf_s, submission) => submission.Comment = cf_s.submission != null ? cf_s.submission.comment : "__NA";
            }
            else
            {
                actionBuilder += (cf_s, submission) => submission.Comment = "__NA";
            }
            if (_FieldSelector.IsSelected(() => sDC.Step) && _StepServices != null)
            {
                // The step comes from the history row itself, so start-event rows also get their
                // step.
                actionBuilder += (cf_s, submission) => submission.Step = _StepServices.ConvertToDataContract(cf_s.cf_bp_steps);
            }

            // Process id is set only from a form or data submission. Start-event rows leave it
            // unset.
            if (_FieldSelector.IsSelected(() => sDC.ProcessId))
            {
                actionBuilder += (cf_s, submission) =>
                {
                    if (cf_s.submission != null)
                    {
                        if (cf_s.submission is cf_form_submissions formSubmission)
                        {
                            submission.ProcessId = formSubmission.process_id;
                        }
                        else if (cf_s.submission is cf_data_submissions dataSubmission)
                        {
                            submission.ProcessId = dataSubmission.process_id;
                        }
                    }
                };
            }

            // Form fields are only applied by the final step when the row's submission is a form
            // submission. The null checks inside are fallbacks for that delegate.
            Action<cf_bp_worker_instance_history, SubmissionDC> formActionBuilder = (cf_s, submission) => { };
            if (_FieldSelector.IsSelected(() => sDC.FormId))
            {
                formActionBuilder += (cf_s, submission) =>
                {
                    if (cf_s.submission != null)
                    {
                        // A direct cast: this runs only for form submissions, as gated by the
                        // final step below.
                        var formSubmission = (cf_form_submissions)cf_s.submission;
                        submission.FormId = formSubmission.form_id ?? formSubmission.cf_bp_step_form_mapping.form_id;
                    }
                    else
                    {
                        submission.FormId = -1;
                    }
                };
            }
            if (_FieldSelector.IsSelected(() => sDC.DraftName))
            {
                formActionBuilder += (cf_s, submission) => submission.DraftName = cf_s.submission != null ? ((cf_form_submissions)cf_s.submission).draft_name : "";
            }
            if (_FieldSelector.IsSelected(() => sDC.DraftEmail))
            {
                formActionBuilder += (cf_s, submission) => submission.DraftEmail = cf_s.submission != null ? ((cf_form_submissions)cf_s.submission).draft_email : "__NA";
            }
            else
            {
                formActionBuilder += (cf_s, submission) => submission.DraftEmail = "__NA";
            }
            if (_FieldSelector.IsSelected(() => sDC.IsDraft))
            {
                formActionBuilder += (cf_s, submission) => submission.IsDraft = cf_s.submission != null ? ((cf_form_submissions)cf_s.submission).draft_email != null : false;
            }
            if (_FieldSelector.IsSelected(() => sDC.CreatedBy))
            {
                // Without a submission, CreatedBy falls back to the main instance's initiator
                // snapshot, which is the user who started the start event.
                actionBuilder += (cf_s, submission) => submission.CreatedBy = cf_s.submission != null ? QuaraZo.SharedServices.CachedDataContractServices.UserContractCachedConverter.Current.GetSnapshotDC(cf_s.submission.cf_user_snapshot) : QuaraZo.SharedServices.CachedDataContractServices.UserContractCachedConverter.Current.GetSnapshotDC(cf_s.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot);
            }
            if (_FieldSelector.IsSelected(() => sDC.DateCreated))
            {
                if (userTimeZoneId == null)
                {
                    userTimeZoneId = webApiContext.CurrentLogonUserStub.GetTimeZone().Id;
                }

                // Without a submission, the history start_date is used. The cast throws
                // InvalidOperationException if that start date is null.
                Action<cf_bp_worker_instance_history, SubmissionDC> dateCreatedBuilder = (cf_s, submission) =>
                {
                    if(cf_s.submission != null)
                    {
                        submission.DateCreated = webApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_s.submission.date_created);
                    }
                    else
                    {
                        // For a start-event row, DateCreated is the moment the history row
                        // started.
                        submission.DateCreated = webApiContext.CurrentLogonUserStub.LocalizeDateForDC((DateTime)cf_s.start_date);
                    }
                    
                };
                actionBuilder += dateCreatedBuilder;
            }
            if (_FieldSelector.IsSelected(() => sDC.MainInstance) && _InstanceQueryService != null)
            {
                // The main instance comes through the worker instance. The worker instance itself
                // is dereferenced without a null check.
                actionBuilder += (cf_s, submission) => { if (cf_s.cf_bp_worker_instances.cf_bp_main_instances != null) { submission.MainInstance = _InstanceQueryService.QuickConvertToDataContract(cf_s.cf_bp_worker_instances.cf_bp_main_instances); } };
            }
            if (_FieldSelector.IsSelected(() => sDC.WorkerInstanceHistory) && _WorkerInstanceHistoryService != null)
            {
                // The history row being converted is itself the WorkerInstanceHistory value.
                actionBuilder += (cf_s, submission) => { var workerHistory = cf_s; if (workerHistory != null) { submission.WorkerInstanceHistory = _WorkerInstanceHistoryService.ConvertToDataContract(workerHistory); } };
            }
            if (_FieldSelector.IsSelected(() => sDC.Priority))
            {
                // Rows without a submission get priority 0.
                actionBuilder += (cf_s, submission) => submission.Priority = cf_s.submission != null ? cf_s.submission.priority : (byte)0;
            }
            if (_FieldSelector.IsSelected(() => sDC.IpAddress))
            {
                actionBuilder += (cf_s, submission) => submission.IpAddress = cf_s.submission != null ? cf_s.submission.ip_address : "__NA";
            }
            else
            {
                actionBuilder += (cf_s, submission) => submission.IpAddress = "__NA";
            }
            if (_FieldSelector.IsSelected(() => sDC.WorkerResumeArchive) && _WorkerResumeArchiveService != null)
            {
                // The archive is read straight from the history row, unlike the entity converter,
                // which goes through the submission's history.
                actionBuilder += (cf_s, submission) => { var resumeArchive = cf_s.cf_bp_worker_instnc_to_resume_archive; if (resumeArchive != null) { submission.WorkerResumeArchive = _WorkerResumeArchiveService.ConvertToDataContract(webApiContext, resumeArchive); } };
            }
            if (_FieldSelector.IsSelected(() => sDC.StepStartTime))
            {
                if (userTimeZoneId == null)
                {
                    userTimeZoneId = webApiContext.CurrentLogonUserStub.GetTimeZone().Id;
                }

                // Falls back to the history row's start_date when there is no submission or no
                // step start date. The cast throws if start_date is null.
                actionBuilder += (cf_s, submission) =>
                {
                    //for old records, we dont have step_start_date field
                    if (cf_s.submission != null && cf_s.submission.step_start_date.HasValue)
                    {
                        submission.StepStartTime = webApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_s.submission.step_start_date.Value);
                    }
                    else
                    {
                        submission.StepStartTime = webApiContext.CurrentLogonUserStub.LocalizeDateForDC((DateTime)cf_s.start_date);
                    }
                };
            }

            // Added last, so form-only fields are written after the common ones, and only for form
            // submissions.
            actionBuilder += (cf_s, submission) =>
            {
                if (cf_s.submission != null && cf_s.submission is cf_form_submissions)
                {
                    // call form action builder for form submission
                    formActionBuilder(cf_s, submission);
                }
            };

            // Each row gets a new SubmissionDC filled by the chained assignments.
            return (s) =>
            {
                var submission = new SubmissionDC();
                actionBuilder(s, submission);
                return submission;
            };
        }

        /// <summary>
        /// Convert cf_s to dc
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="cf_s"></param>
        public virtual SubmissionDC ConvertToDataContract(IWebApiContext webApiContext, cf_submissions cf_s)
        {
            // The first call builds and caches the delegate with this context. Later calls on the
            // same instance reuse that delegate and its captured context.
            if (DataContractFunction == null)
            {
                DataContractFunction = DataContractFunctionGenerator(webApiContext);
            }
            return DataContractFunction(cf_s);
        }

        /// <summary>
        /// Convert start event to dc
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="cf_s"></param>
        public virtual SubmissionDC StartEventConvertToDataContract(IWebApiContext webApiContext, cf_bp_worker_instance_history cf_s)
        {
            // Cached the same way as DataContractFunction, but in a separate field, because it
            // maps history rows instead of submissions.
            if (StartEventDataContractFunction == null)
            {
                StartEventDataContractFunction = StartEventDataContractFunctionGenerator(webApiContext);
            }
            return StartEventDataContractFunction(cf_s);
        }

        /// <summary>
        /// Builds a routing request from posted form values and starts routing. It resumes a paused
        /// worker instance when resumeId is given, and otherwise starts the process in ProcessId.
        /// It keeps only values for allowed attributes and, when resuming, only values that
        /// changed.
        /// </summary>
        public static void PerformSubmission(IWebApiContext webApiContext, SubmissionVariablesDC receivedSub, cf_bp_steps step, int formId)
        {
            // Validate attributes being submitted are in accordance with form with rights to per the user.
            List<SubmissionItemDC> submissionItems = new List<SubmissionItemDC>();

            // The attribute whitelist limits which posted items are routed at all.
            AttributeDCList attributesAllowed = new AttributeDCList();
            // With the static flag set and a form contract posted, the posted form's attributes
            // are used. Otherwise the whitelist is loaded from the repository for formId.
            if (HasLFServerAccess && receivedSub.FormDC != null)
            {
                attributesAllowed = receivedSub.FormDC.Attributes;
            }
            else
            {
                // Get attributes corresponding to formId passed.
                foreach (var attribute in webApiContext.FormRepository.GetAttributesForForm(formId))
                {
                    // Only id, member id, member path and type are copied, which are the fields
                    // used later to build SubmissionAttributeData.
                    attributesAllowed.Add(new AttributeDC()
                    {
                        Id = attribute.attribute_id,
                        MemberId = attribute.member_id,
                        MemberPath = attribute.member_path,
                        DefaultFieldType = attribute.attribute_type
                    });
                }
            }

            // A null Submissions list leaves no items, so routing still runs with an empty
            // attribute set.
            if (receivedSub.Submissions != null)
            {
                // Items are kept when their AttributeId is in the whitelist. The (int) cast throws
                // if an item's AttributeId is null.
                submissionItems = receivedSub.Submissions.Where(t => attributesAllowed.Select(p => p.Id).Contains((int)t.AttributeId)).ToList();
            }

            // Generate infrastructure needed to validate and start the routing engine.
            RoutingRequestParameters routingrequest = new RoutingRequestParameters();
            // The header holds the user, action, comment, dates and ids that the routing engine
            // reads.
            routingrequest.ProcessDataSet = new SubmissionDataSet() { HeaderData = new SubmissionHeaderData() };
            // The same user id is set as both the header's user and the request's current logon
            // user.
            routingrequest.ProcessDataSet.HeaderData.UserId = routingrequest.CurrentLogonUser = webApiContext.CurrentLogonUserStub.UserId;

            // Stays null for a new submission, which turns off the unchanged-value check in the
            // loop below.
            XDocument docPrevSubmission = null;
            var xGen = new VariableXMLGenerator(webApiContext.AppContext);

            // This block checks whether the submission is resumed after routing; else, the submission is new.
            if (!string.IsNullOrEmpty(receivedSub.resumeId))
            {
                // An unknown resume id throws a not-found error that is logged, before any routing
                // fields are set.
                cf_bp_worker_instnc_to_resume pausedInstance = webApiContext.WorkerInstanceToResumeRepository.Find(receivedSub.resumeId);
                if (pausedInstance == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.RECORD_BY_ID_NOT_FOUND);
                }
                // Routing continues the paused worker instance instead of starting a new process.
                routingrequest.ProcessWorkerInstanceId = pausedInstance.worker_instance_id;

                // Get old submission attribute so old values can be checked with new values
                docPrevSubmission = xGen.GetLatestProcessData(pausedInstance.cf_bp_worker_instances.bp_instance_id);

                // The main instance id lets routing attach this submission to the existing
                // instance.
                routingrequest.MainProcessInstanceId = pausedInstance.cf_bp_worker_instances.bp_instance_id;
                routingrequest.ProcessDataSet.HeaderData.Comment = receivedSub.Comment;

                // step action validation.
                UserTask userTask = JsonConvert.DeserializeObject<UserTask>(step.definition_json);
                // The posted action must equal one of the step's approve, reject or submit button
                // texts from its JSON definition. An empty action, or any other text, is rejected
                // as not found.
                List<string> buttonTexts = new List<string>();
                buttonTexts.Add(userTask.ApproveButtonText);
                buttonTexts.Add(userTask.RejectButtonText);
                buttonTexts.Add(userTask.SubmitButtonText);
                if (string.IsNullOrEmpty(receivedSub.Action) || !buttonTexts.Contains(receivedSub.Action))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.SPECIFIED_ENTITY_NOT_FOUND, "Action");
                }

                routingrequest.ProcessDataSet.HeaderData.Action = receivedSub.Action;
                // A missing last submission id is sent as 0.
                routingrequest.ProcessDataSet.HeaderData.PrevSubmissionId = pausedInstance.last_submission_id != null ? (int)pausedInstance.last_submission_id : 0;
            }
            else
            {
                // A new submission is routed by process id and always carries the action "Submit".
                routingrequest.ProcessId = receivedSub.ProcessId;
                routingrequest.ProcessDataSet.HeaderData.Action = "Submit";
            }

            // The creation time is recorded in UTC.
            routingrequest.ProcessDataSet.HeaderData.CreationDate = DateTime.UtcNow;

            List<SubmissionAttributeData> submissionData = new List<SubmissionAttributeData>();
            // Each allowed item becomes a SubmissionAttributeData unless, when resuming, its value
            // matches the previous data for the same attribute id.
            foreach (var item in submissionItems)
            {
                string subValue = null;

                // The previous value is read only when resuming. A new submission keeps every
                // allowed item.
                if (docPrevSubmission != null)
                {
                    // Check if data is the same
                    XElement foundValue = docPrevSubmission.Elements().FirstOrDefault(r => r.Attribute("a_id") != null && r.Attribute("a_id").Value == item.AttributeId.ToString());
                    // The field type chooses how the stored XML is turned back into a comparable
                    // string.
                    var fieldType = item.FieldType;
                    if (foundValue != null)
                    {
                        // Checkbox values are rebuilt into the "<checked>…<unchecked>…" form so
                        // they compare equal to an unchanged posted value.
                        if (fieldType == "checkbox")
                        {
                            subValue = CreateDataSetValueForCheckbox(foundValue);
                        }
                        else if (fieldType == "doc")
                        {
                            // Document fields compare as a comma-joined list of attachment_id
                            // values from every descendant, for example "4,9".
                            subValue = foundValue == null ? null : string.Join(",", foundValue.Descendants().SelectMany(s => s.Attributes("attachment_id")).Select(i => i.Value).ToArray());
                        }
                        else
                        {
                            subValue = foundValue == null ? null : foundValue.Value;
                        }
                    }
                    // Submission value is the same, do not add to dataset
                    if (item.SubValue == subValue)
                    {
                        // If no previous element exists, subValue stays null, so an item posted
                        // with a null value is also skipped.
                        continue;
                    }
                }

                // A second whitelist lookup supplies the member id and path. An item without a
                // match is dropped.
                var attr = attributesAllowed.Where(i => i.Id == item.AttributeId).FirstOrDefault();
                if (attr != null)
                {
                    // A missing RepeatId becomes 0. The posted value and field type are passed
                    // through unchanged.
                    submissionData.Add(new SubmissionAttributeData()
                    {
                        Value = item.SubValue,
                        AttributeId = (int)item.AttributeId,
                        MemberId = attr.MemberId,
                        MemberPath = attr.MemberPath,
                        RepeatId = (int)(item.RepeatId == null ? 0 : item.RepeatId),
                        Type = item.FieldType
                    });
                }
            }
            // The filtered items become the attribute array sent to the routing engine.
            routingrequest.ProcessDataSet.AttributeDataSet = submissionData.ToArray();
            // The caller's unique id is reused if given. Otherwise a new GUID string identifies
            // this submission.
            routingrequest.ProcessDataSet.HeaderData.SubmissionUniqueId = !string.IsNullOrEmpty(receivedSub.UniqueId) ? receivedSub.UniqueId : Guid.NewGuid().ToString();

            // Routing is handed to FormsTaskFactory.StartNew. The call's result is not kept or
            // waited on here, so this method returns without a routing outcome.
            FormsTaskFactory.StartNew<GeneralEntityContext>(() =>
            {
                ((IRoutingEngineServiceProxy)new RoutingEngineServiceProxy()).TriggerRouting(routingrequest, false, 0);
            }, false);
        }

        /// <summary>
        /// Turns stored checkbox XML into "&lt;checked&gt;a,b&lt;unchecked&gt;c" with an optional
        /// "&lt;other&gt;text" suffix. For example, children x=checked, y=unchecked, _other=checked
        /// and _other_data=foo give "&lt;checked&gt;x&lt;unchecked&gt;y&lt;other&gt;foo".
        /// </summary>
        public static string CreateDataSetValueForCheckbox(XElement e)
        {
            // A missing element returns null, which matches a posted null value in the
            // unchanged-value check.
            if (e == null)
            {
                return null;
            }

            // The lists are built as comma-separated strings. A separator is added only once the
            // list is non-empty.
            string checkedValue = "";
            string uncheckedValue = "";
            string otherValue = "";
            bool hasOtherValue = false;

            // Descendants covers every nested level, so the element names found at any depth
            // become the option names.
            foreach (var n in e.Descendants())
            {
                if (n.Value == "checked")
                {
                    // A checked "_other" sets the flag instead of joining the checked list. An
                    // unchecked "_other" joins the unchecked list like any option.
                    if (n.Name == "_other")
                    {
                        hasOtherValue = true;
                    }
                    else
                    {
                        checkedValue += string.IsNullOrEmpty(checkedValue) ? "" : ",";
                        checkedValue += n.Name;
                    }
                }
                else if (n.Value == "unchecked")
                {
                    // Options are listed in document order, for example "c,d".
                    uncheckedValue += string.IsNullOrEmpty(uncheckedValue) ? "" : ",";
                    uncheckedValue += n.Name;
                }
                else if (n.Name == "_other_data")
                {
                    // The _other_data text is read only when its value is neither "checked" nor
                    // "unchecked", because those tests run first.
                    otherValue = n.Value;
                }
            }

            // The "<other>" part appears only when "_other" was checked. Otherwise any _other_data
            // text is left out.
            return "<checked>" + checkedValue + "<unchecked>" + uncheckedValue + (hasOtherValue ? "<other>" + otherValue : "");
        }
    }
}
