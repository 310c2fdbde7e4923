/*
 * Serves business-process main instances to API callers. The paged Get builds a filter expression,
 * runs a sorted and paged view query, converts each row to a MainInstanceDC, and can attach worker
 * instances and a total count. The Get by id loads one instance, checks the caller's access and
 * then converts it. Both paths read the InstanceQueryParameters set at construction, whose user
 * lists are rewritten in place when "self" is replaced by the caller's SID. GetFilterCriteria also
 * runs DetermineRights, so building the filter rejects unauthorized list requests before any query
 * runs. GetSortingMode and GetViewListQuery turn sort names into typed sort keys for the query
 * object.
 */
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http.Routing;
using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class InstanceServices : IApiQueryServices
    {
        /// <summary>
        /// Query object that runs the view, by-key and count queries. Only the long constructor
        /// creates it, so Get calls depend on that constructor having been used.
        /// </summary>
        private InstanceQueryObject _InstanceQueryObject;
        /// <summary>
        /// Preloading setting passed through to every DoViewQuery and DoViewQueryByKey call;
        /// nothing in this class assigns it, so it keeps its default value.
        /// </summary>
        private InstancePreLoadingComponents _InstancePreLoadingMode;
        /// <summary>
        /// Parsed request options shared by every method here. Its StartedByList, AssignedToList
        /// and SubmissionByList arrays are changed in place by GetFilterCriteria, so later calls on
        /// the same instance see the substituted SIDs.
        /// </summary>
        private IInstanceQueryParameters _InstanceQueryParameters;
        /// <summary>
        /// Sub-service that lists worker instances for one main instance. IntializeSubServices
        /// builds it from the worker part of the query parameters.
        /// </summary>
        private WorkerInstanceServices _WorkerInstanceServices;

        /// <summary>
        /// Gives the field selector by casting the query parameters object on first use and caching
        /// the result. It stays null while no parameters exist, and ConvertToDataContract calls it
        /// for every field.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                // The cast is done only once; later reads return the cached reference even if the
                // parameters field changes afterwards.
                if (_fieldSelector == null && _InstanceQueryParameters != null)
                {
                    // _InstanceQueryParameters implements IFieldSelector
                    _fieldSelector = (IFieldsSelector)_InstanceQueryParameters;
                }

                return _fieldSelector;
            }
        }
        /// <summary>
        /// Backing store for _FieldSelector, filled lazily by its getter.
        /// </summary>
        private IFieldsSelector _fieldSelector;

        /// <summary>
        /// Private parameterless constructor, so outside code has to go through one of the public
        /// constructors.
        /// </summary>
        private InstanceServices()
        {

        }


        /// <summary>
        /// This constructor is used for github test only.
        /// </summary>
        /// <param name="instance_fields"></param>
        /// <param name="categories"></param>
        public InstanceServices(string instance_fields, string categories = "")
        {
            // Only instance fields and categories come from the caller. Every other mode, list and
            // field string is passed as an empty string, and the first argument is fixed to "all"
            // as in the other constructor.
            _InstanceQueryParameters = new InstanceQueryParameters(
                "all",
                instance_fields,
                "",
                "", //count mode
                "", //startByList
                "", //assigned list
                "", //submitted by list
                "", //bps id list
                categories,
                "", //worker mode
                "",
                "", //worker history mode
                "",
                "", //step
                "",
                "",
                "",
                "", //wr
                "",
                ""
                );
        }



        /// <summary>
        /// Use this constructor by package
        /// </summary>
        /// <param name="instance_fields"></param>
        /// <param name="totalCountMode"></param>
        /// <param name="startedByList"></param>
        /// <param name="assignedToList"></param>
        /// <param name="submissionByList"></param>
        /// <param name="BpIdList"></param>
        /// <param name="categories"></param>
        /// <param name="workerMode"></param>
        /// <param name="worker_fields"></param>
        /// <param name="workerHistoryMode"></param>
        /// <param name="worker_history_fields"></param>
        /// <param name="stepMode"></param>
        /// <param name="step_fields"></param>
        /// <param name="submissionMode"></param>
        /// <param name="submission_fields"></param>
        /// <param name="workerResumeMode"></param>
        /// <param name="workerResume_fields"></param>
        /// <param name="filterByAssignedUsers"></param>
        public InstanceServices(
            string instance_fields,
            string totalCountMode,
            string startedByList,
            string assignedToList,
            string submissionByList,
            string BpIdList,
            string categories,
            string workerMode,
            string worker_fields,
            string workerHistoryMode,
            string worker_history_fields,
            string stepMode,
            string step_fields,
            string submissionMode,
            string submission_fields,
            string workerResumeMode,
            string workerResume_fields,
            string filterByAssignedUsers)
        {
            // Created before the parameters so that both are ready before the sub-services are
            // built below.
            _InstanceQueryObject = new InstanceQueryObject();
            // The caller's strings are passed through unchanged. Parsing them into arrays, modes
            // and field selections is left to InstanceQueryParameters, which exposes the results
            // as StartedByList, BpIdsList, Categories and the population modes read later.
            _InstanceQueryParameters = new InstanceQueryParameters(
                "all",
                instance_fields,
                "",
                totalCountMode,
                startedByList,
                assignedToList,
                submissionByList,
                BpIdList,
                categories,
                workerMode,
                worker_fields,
                workerHistoryMode,
                worker_history_fields,
                stepMode,
                step_fields,
                submissionMode,
                submission_fields,
                workerResumeMode,
                workerResume_fields,
                filterByAssignedUsers
                );

            // The order matters: both initializers read the parameters assigned just above.
            InitializePreLoadingMode();
            // Builds the worker sub-service from the already parsed worker query parameters.
            // Running it before the parameters exist would dereference null.
            IntializeSubServices();
        }

        /// <summary>
        /// Has no body, so _InstancePreLoadingMode keeps whatever value it already holds.
        /// </summary>
        protected void InitializePreLoadingMode()
        {
        }

        protected void IntializeSubServices()
        {
            // The worker service gets the worker slice of the shared parameters, so worker fields
            // and modes follow the same request as the main instance fields.
            _WorkerInstanceServices = new WorkerInstanceServices(_InstanceQueryParameters.WorkerInstanceQueryParameters);
        }        

        /// <summary>
        /// Lists main instances for the logged-on user. It builds the filter, which also checks
        /// rights, then fetches one sorted page, converts each row, drops rows updated after
        /// lastQueryTime, and attaches worker instances and a total count when the parameters ask
        /// for them.
        /// </summary>
        public MainInstanceDCListResponse Get(
            IWebApiContext webApiContext,
            int recordQueriedCount,
            int recordSkippedCount,
            string sortby,
            string filterByStepName,
            string filterByBPName,
            string filterByInstanceName,
            string filterByInitiatorName,
            bool FilterOr,
            string lastQueryTime, string thenby)
        {
            // Both the entity context and the current user come from the web API context; the user
            // is required for every filter and conversion below.
            IEntityContext appContext = webApiContext.AppContext;
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;    
            if (currentLogonUser == null)
            {
                // The user is needed for the "self" substitution, the tenant filter and the rights
                // check, so a missing user stops the call before any query.
                throw new ArgumentNullException("currentLogonUser");
            }

            // Building the filter also runs DetermineRights and rewrites "self" in the parameter
            // lists. A caller without rights therefore gets an authorization exception here,
            // before any data is read.
            Expression<Func<cf_bp_main_instances, bool>> filter =
                GetFilterCriteria(
                appContext, filterByStepName, filterByBPName, 
                filterByInstanceName, filterByInitiatorName, FilterOr, 
                currentLogonUser, lastQueryTime);

            // The response and its list are created up front, so a query with no rows still
            // returns an empty list rather than null.
            MainInstanceDCListResponse mainInstanceDcListResponse = new MainInstanceDCListResponse();
            mainInstanceDcListResponse.MainInstanceDCList = new MainInstanceDCList();

            // recordQueriedCount and recordSkippedCount go straight to the query object as the
            // page size and offset. sortby and thenby pick the primary and secondary sort keys.
            IEnumerable<cf_bp_main_instances> mainInstances = GetViewListQuery(
                filter,
                appContext,
                recordQueriedCount,
                recordSkippedCount,
                sortby,
                lastQueryTime,
                thenby, 
                currentLogonUser);

            // Calling ToList() to break lazy initialization,
            // otherwise the SQL connection will be disposed when finish enumerating MainInstanceDCList.
            foreach (cf_bp_main_instances bp_mi in mainInstances.ToList())
            {
                // Rows are converted one at a time with DataAdminRights fixed to false, because
                // the list path does not check the monitor role per process.
                MainInstanceDC mainInstanceDC = ConvertToDataContract(bp_mi, currentLogonUser, appContext, webApiContext.UrlHelper, false);

                // When lastQueryTime is given, a row whose converted LastUpdateTime is later than
                // that time is skipped. For example, with lastQueryTime "2020-01-01 10:00", a row
                // last updated at 10:05 is left out of this response.
                if (!string.IsNullOrEmpty(lastQueryTime))    // only use modified time when init || ACTION || REFRESH, do not use when typing in search box.
                {
                    // DateTime.Parse throws a FormatException for text it cannot read, which
                    // aborts the whole listing.
                    DateTime lastQueryUTCTime = DateTime.Parse(lastQueryTime);
                    if (mainInstanceDC.LastUpdateTime > lastQueryUTCTime)
                    {
                        continue;
                    }
                }

                // Worker instances are fetched per row, one extra sub-service call for each main
                // instance, and only when the worker population mode is ALL.
                if (_InstanceQueryParameters.WorkerInstanceQueryParameters.WorkerInstancePopulationMode == WorkerInstanceListingMode.ALL)
                {
                    // false is passed as the third argument here, while the single-instance Get
                    // passes allowOriginatorOrApprover.
                    mainInstanceDC.WorkerInstances = _WorkerInstanceServices.Get(webApiContext, bp_mi, false);
                }

                mainInstanceDcListResponse.MainInstanceDCList.Add(mainInstanceDC);
            }

            // The total count runs as a separate count query over the same filters. Paging and the
            // lastQueryTime skipping in the loop do not affect it, so TotalCount can be larger
            // than the number of items returned.
            if (_InstanceQueryParameters.TotalCountPopulationMode == TotalCountListingMode.Show)
            {
                // The filter is rebuilt with a null lastQueryTime. This repeats the "self"
                // substitution and the rights check, both of which give the same result on the
                // already rewritten arrays.
                filter = GetFilterCriteria(appContext, filterByStepName, filterByBPName, filterByInstanceName, filterByInitiatorName, FilterOr, currentLogonUser, null);

                mainInstanceDcListResponse.TotalCount = _InstanceQueryObject.DoQueryForCounts(
                    filter,
                    appContext
                    );
            }

            return mainInstanceDcListResponse;
        }

        /// <summary>
        /// Loads one main instance by id and lets the caller see it if bypassing is requested, if
        /// they hold the monitor role for its process, or if they are its initiator, an approver or
        /// a submitter. Worker instances are attached when the population mode is ALL.
        /// </summary>
        public MainInstanceDC Get(IWebApiContext webApiContext, int mainInstanceId, bool byPassSecurity = false)
        {
            IEntityContext appContext = webApiContext.AppContext;
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;
            if (currentLogonUser == null)
            {
                // Same user requirement as the list Get; the SID is compared several times below.
                throw new ArgumentNullException("currentLogonUser");
            }

            // Dereferences the result right away, so an id that matches no row fails at the
            // navigation below rather than returning null.
            cf_bp_main_instances bp_mi = _InstanceQueryObject.DoViewQueryByKey(
                mainInstanceId,
                _InstancePreLoadingMode,
                null,
                appContext);

            // The process is reached through the instance's process link; its bp_id scopes the
            // role check.
            cf_business_processes bp = bp_mi.cf_bp_processes.cf_business_processes;
            // Checks the monitor-instances role for this process at tenant scope. The result is
            // computed even when byPassSecurity is true and is always passed on to the data
            // contract as DataAdminRights.
            bool isDataAdmin = LfFormsRolesServices.Current.IsUserInRole(appContext,
                FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE,
                bp.bp_id,
                TenantScope.TENANT);

            // Check whether the current user has sufficient right to view IMain
            bool allowOriginatorOrApprover = false;
            // Bypassing or holding the monitor role skips every per-user check below.
            if (!byPassSecurity && !isDataAdmin)
            {
                // The initiator is matched on the instance's user snapshot SID; an exact SID match
                // grants access without looking at approvers.
                if (bp_mi.cf_user_snapshot.sid != currentLogonUser.SID)
                {
                    // Collects the SIDs of approvers from every resume row of every worker
                    // instance. Unlike the approver filter in GetFilterCriteria, the resume status
                    // is not checked here.
                    var approversSIDs = bp_mi.cf_bp_worker_instances
                        .SelectMany(wi => wi.cf_bp_worker_instnc_to_resume)
                        .SelectMany(z => z.cf_bp_instance_approvers)
                        .Select(i => i.cf_user_snapshot.cf_users.sid).ToList();

                    // Approvers are let through with allowOriginatorOrApprover left false.
                    if (!approversSIDs.Contains(currentLogonUser.SID))
                    {
                        // Last chance: anyone who made a submission on the instance. Only this
                        // path sets the flag to true, and that flag is then passed to the worker
                        // sub-service.
                        allowOriginatorOrApprover = bp_mi.cf_submissions.Any(s => s.cf_user_snapshot.sid == currentLogonUser.SID);
                        if (!allowOriginatorOrApprover)
                        {
                            // Raised only when the caller is neither initiator, approver nor
                            // submitter, and neither bypass nor the role applied.
                            throw new FormsAppException(FormsErrorCode.Authorization_NotAuthorized);
                        }
                    }
                }
            }


            // isDataAdmin is passed so that DataAdminRights reflects the role check when that
            // field is selected.
            MainInstanceDC mainInstanceDC = ConvertToDataContract(bp_mi, currentLogonUser, appContext, 
                webApiContext.UrlHelper, isDataAdmin);
            // Same worker population rule as the list Get, but it passes the submitter flag
            // computed above instead of false.
            if (_InstanceQueryParameters.WorkerInstanceQueryParameters.WorkerInstancePopulationMode == WorkerInstanceListingMode.ALL)
            {
                mainInstanceDC.WorkerInstances = _WorkerInstanceServices.Get(webApiContext, bp_mi, allowOriginatorOrApprover);
            }           

            return mainInstanceDC;
        }

        /// <summary>
        /// Accepts a list request only when one of the user lists names exactly one user, and that
        /// user is the caller. For example, StartedByList ["self"] becomes the caller's SID after
        /// substitution and passes. A list with two SIDs is not checked at all, and when no list
        /// gives a single matching entry the request is rejected.
        /// </summary>
        private void DetermineRights(LfFormsUser currentLogonUser)
        {
            // The three flags are checked in order, and each later check runs only when the
            // earlier ones failed, so the first match wins.
            bool isStarter = false;
            bool isAssigner = false;
            bool isSubmitter = false;

            // only if a single user is requested do we need to check if the current user has the rights
            if (_InstanceQueryParameters.StartedByList.Length == 1)
            {
                // Must run after the "self" substitution in GetFilterCriteria; otherwise the
                // literal "self" would be compared with the SID and fail.
                string userSIDToCheck = _InstanceQueryParameters.StartedByList[0];
                // The third argument makes the SID comparison ignore case, so "S-1-5-21-A" and
                // "s-1-5-21-a" count as the same user.
                if (string.Compare(currentLogonUser.SID, userSIDToCheck, true) == 0)
                {
                    isStarter = true;
                }
            }


            if (!isStarter)
            {
                // Assigned-to is checked only when the caller did not already match as starter.
                if (_InstanceQueryParameters.AssignedToList.Length == 1)
                {
                    string userSIDToCheck = _InstanceQueryParameters.AssignedToList[0];
                    if (string.Compare(currentLogonUser.SID, userSIDToCheck, true) == 0)
                    {
                        isAssigner = true;
                    }
                }
            }

            if (!isStarter && !isAssigner)
            {
                // Submitted-by is the last list checked, reached only when neither earlier list
                // matched.
                if (_InstanceQueryParameters.SubmissionByList.Length == 1)
                {
                    string userSIDToCheck = _InstanceQueryParameters.SubmissionByList[0];
                    if (string.Compare(currentLogonUser.SID, userSIDToCheck, true) == 0)
                    {
                        isSubmitter = true;
                    }
                }
            }

            if (!isStarter && !isAssigner && !isSubmitter)
            {
                // Thrown whenever no single-entry list matched the caller, including when all
                // three lists are empty.
                throw new FormsAppException(FormsErrorCode.Authorization_NotAuthorized);
            }

            return;
        }

        /// <summary>
        /// Builds the where expression for main instances. It substitutes the caller's SID for
        /// "self", checks rights, ANDs filters for the user lists, process ids, tenant, deleted
        /// flag and categories, then ANDs a group of text filters that are joined with AND or OR
        /// according to FilterOr. lastQueryTime is accepted but not used here.
        /// </summary>
        protected Expression<Func<cf_bp_main_instances, bool>> GetFilterCriteria(IEntityContext appContext, string filterByStepName, string filterByBPName, string filterByInstanceName, string filterByInitiatorName, bool FilterOr, LfFormsUser currentLogonUser, string lastQueryTime)
        {
            // The seed is always true, so each And below narrows it and an empty parameter set
            // leaves only the fixed tenant, deletion and category filters.
            Expression<Func<cf_bp_main_instances, bool>> whereInner = mi => true;
            if (currentLogonUser == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }

            // necessary adjustments for the query parameters
            LFHelper.ReplaceInArray(_InstanceQueryParameters.StartedByList, "self", currentLogonUser.SID);
            // The arrays are changed in place, so the replacement lasts for later calls on this
            // instance; a second call finds nothing left to replace.
            LFHelper.ReplaceInArray(_InstanceQueryParameters.AssignedToList, "self", currentLogonUser.SID);
            LFHelper.ReplaceInArray(_InstanceQueryParameters.SubmissionByList, "self", currentLogonUser.SID);

            // confirm that the current user can request the data they are requesting
            DetermineRights(currentLogonUser);

            // create a where filter based on the query parameters
            if (_InstanceQueryParameters.StartedByList.Length > 0)
            {
                string[] starterSIDs = _InstanceQueryParameters.StartedByList;
                // The array is copied into a local before being captured, so the expression holds
                // a fixed array reference. The instance matches when its initiator's SID is in the
                // list.
                whereInner = whereInner.And(mi =>
                    starterSIDs.Contains(mi.cf_user_snapshot.sid));
            }

            if (_InstanceQueryParameters.AssignedToList.Length > 0)
            {
                string[] approvers = _InstanceQueryParameters.AssignedToList;
                // Keeps instances that have a worker instance with a resume row whose status is 1
                // and whose approvers include one of the listed SIDs. The same check in the
                // single-instance Get ignores the resume status.
                whereInner = whereInner.And(mi =>
                    mi.cf_bp_worker_instances.Any(r => r.cf_bp_worker_instnc_to_resume.Any(
                        wir => (int)wir.status == 1 && approvers.Any(n => wir.cf_bp_instance_approvers.Any(
                            bi => bi.cf_user_snapshot.sid == n)))));
            }

            if (_InstanceQueryParameters.SubmissionByList.Length > 0)
            {
                string[] submittersSids = _InstanceQueryParameters.SubmissionByList;
                // Keeps instances started by a listed user, or that have a form submission with
                // status 2 made by a listed user; either condition is enough.
                whereInner = whereInner.And(mi =>
                    submittersSids.Contains(mi.cf_user_snapshot.sid) ||
                    (mi.cf_submissions.OfType<cf_form_submissions>().Any(s => s.status == 2 && submittersSids.Contains(s.cf_user_snapshot.sid))));
            }

            if (_InstanceQueryParameters.BpIdsList.Length > 0)
            {
                int[] bpIdsList = _InstanceQueryParameters.BpIdsList;
                // Restricts instances to processes whose bp_id is in the parsed id list.
                whereInner = whereInner.And(mi => bpIdsList.Contains(mi.cf_bp_processes.cf_business_processes.bp_id));
            }

            // Always applied: instances must belong to the caller's tenant and to a process not
            // marked deleted (is_deleted not 1), whatever else was asked for.
            whereInner = whereInner.And(mi => mi.cf_bp_processes.cf_business_processes.tenant_id == currentLogonUser.TenantId);
            whereInner = whereInner.And(mi => mi.cf_bp_processes.cf_business_processes.is_deleted != 1);
            // Categories acts as the set of allowed instance status values. The parameters object
            // is captured here, not a copied array, so the expression reads Categories when it is
            // run.
            whereInner = whereInner.And(mi => _InstanceQueryParameters.Categories.Contains(mi.status));

            // if any of the four filter parameters (process, instance, step, initiator) have been set,
            // create a wrapper query that will be used to filter out the results obtained from the main query.
            if (!string.IsNullOrEmpty(filterByStepName)
                || !string.IsNullOrEmpty(filterByBPName)
                || !string.IsNullOrEmpty(filterByInstanceName)
                || !string.IsNullOrEmpty(filterByInitiatorName))
            {

                // The group seed matches the join: true for AND and false for OR. For example,
                // with FilterOr set and only filterByBPName "inv" given, the result is false OR
                // the name check, which is just the name check.
                Expression<Func<cf_bp_main_instances, bool>> whereInner2 = f => true;
                if (FilterOr)
                {
                    whereInner2 = f => false;
                }

                if (!string.IsNullOrEmpty(filterByStepName))
                {
                    // Matches when the caller made a form submission on a step whose name contains
                    // the text, ignoring case. Submissions by other users do not count, so step
                    // search only finds steps the caller acted on.
                    Expression<Func<cf_bp_main_instances, bool>> tempWhere = (mi) =>
                            mi.cf_submissions.OfType<cf_form_submissions>().Any(
                                s => s.cf_user_snapshot.sid == currentLogonUser.SID && s.cf_bp_step_form_mapping.cf_bp_steps.name.ToLower().Contains(filterByStepName.ToLower()    ) ) ;          
                   if(FilterOr)
                    {
                        whereInner2 = whereInner2.Or(tempWhere);
                    }
                    else
                    {
                        whereInner2 = whereInner2.And(tempWhere);
                    }
                }

                if (!string.IsNullOrEmpty(filterByBPName))
                {
                    // Case-insensitive substring match on the business process name, reached
                    // through the process link as in the other filters.
                    Expression<Func<cf_bp_main_instances, bool>> tempWhere = (mi) => mi.cf_bp_processes.cf_business_processes.name.ToLower().Contains(filterByBPName.ToLower());
                    if (FilterOr)
                    {
                        whereInner2 = whereInner2.Or(tempWhere);
                    }
                    else
                    {
                        whereInner2 = whereInner2.And(tempWhere);
                    }
                }

                if (!string.IsNullOrEmpty(filterByInstanceName))
                {
                    // Case-insensitive substring match on the instance title.
                    Expression<Func<cf_bp_main_instances, bool>> tempWhere = (mi) => mi.title.ToLower().Contains(filterByInstanceName.ToLower());
                    if (FilterOr)
                    {
                        whereInner2 = whereInner2.Or(tempWhere);
                    }
                    else
                    {
                        whereInner2 = whereInner2.And(tempWhere);
                    }
                }

                if (!string.IsNullOrEmpty(filterByInitiatorName))
                {
                    // Matches on username only when the initiator has no display name; otherwise
                    // the display name is searched. For example, a snapshot with displayname null
                    // and username "jdoe" matches the text "DO".
                    Expression<Func<cf_bp_main_instances, bool>> tempWhere = (mi) => ((mi.cf_user_snapshot.displayname == null) ? mi.cf_user_snapshot.username.ToLower().Contains(filterByInitiatorName.ToLower()) : false) ||
                        mi.cf_user_snapshot.displayname.ToLower().Contains(filterByInitiatorName.ToLower());
                    if (FilterOr)
                    {
                        whereInner2 = whereInner2.Or(tempWhere);
                    }
                    else
                    {
                        whereInner2 = whereInner2.And(tempWhere);
                    }
                }

                // The text-filter group is ANDed with the base filter, so FilterOr only changes
                // how the text filters combine with each other; it never widens the tenant, list
                // or category filters.
                whereInner = whereInner.And(whereInner2);
            }

            return whereInner;

        }

        /// <summary>
        /// Builds a MainInstanceDC from an entity, filling only fields the field selector picks.
        /// Unselected string fields get "__NA". Stored UTC times are converted to the caller's time
        /// zone, and the last-update fields are worked out differently for status 1 than for other
        /// statuses.
        /// </summary>
        public virtual MainInstanceDC ConvertToDataContract(cf_bp_main_instances bp_mi, LfFormsUser currentLogonUser, IEntityContext appContext, UrlHelper urlHelper, bool isDataAdmin = false)
        {
            // The calculator uses the current local time as its baseline and the caller's time
            // zone id. The conversions below use that id, and CalculateAgoTypeOfUTCTime measures
            // time-ago against the baseline.
            DateTimeCalculator dtCalc = new DateTimeCalculator()
            {
                Baseline = DateTime.Now,
                TimeZone = currentLogonUser.GetTimeZone().Id
            };

            MainInstanceDC mainInstance = new MainInstanceDC();

            // The selector is asked through a lambda naming the property. Each block below reads
            // entity data only when its field is selected, so unselected navigation properties are
            // not touched by those blocks.
            if (_FieldSelector.IsSelected(()=> mainInstance.ID))
            {
                mainInstance.ID = bp_mi.bp_instance_id;
            }

            if (_FieldSelector.IsSelected(() => mainInstance.RefId))
            {
                mainInstance.RefId = bp_mi.ref_bp_instance_id;
            }

            if (_FieldSelector.IsSelected(() => mainInstance.ProcessId))
            {
                mainInstance.ProcessId = bp_mi.process_id;
            }

            if (_FieldSelector.IsSelected(() => mainInstance.Initiator))
            {
                mainInstance.Initiator = new UserDC();
                // The initiator's data is copied from the instance's user snapshot into a new
                // UserDC.
                mainInstance.Initiator.GetAllDataFromDb(bp_mi.cf_user_snapshot);
            }

            if (_FieldSelector.IsSelected(() => mainInstance.Status))
            {
                mainInstance.Status = bp_mi.status;
            }

            // Title and BPName always get a value: the real one when selected, otherwise "__NA".
            mainInstance.Title = _FieldSelector.IsSelected(() => mainInstance.Title) ? bp_mi.title : "__NA";

            if (_FieldSelector.IsSelected(() => mainInstance.BPID))
            {
                mainInstance.BPID = bp_mi.cf_bp_processes.cf_business_processes.bp_id;
            }

            mainInstance.BPName = _FieldSelector.IsSelected(() => mainInstance.BPName) ? bp_mi.cf_bp_processes.cf_business_processes.name : "__NA";

            if (_FieldSelector.IsSelected(() => mainInstance.StartDate))
            {
                if (bp_mi.start_date != null)
                {
                    // The stored start date is marked as UTC before conversion, so
                    // ConvertTimeBySystemTimeZoneId treats it as UTC and shifts it into the
                    // caller's zone.
                    DateTime utcTime = DateTime.SpecifyKind(
                        bp_mi.start_date.Value,
                        DateTimeKind.Utc);
                    mainInstance.StartDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(utcTime, "UTC", dtCalc.TimeZone);
                }
                else
                {
                    // A missing start date is reported through HasStartDate = false and leaves
                    // StartDate unset.
                    mainInstance.HasStartDate = false;
                }
            }

            // Both time-ago strings default to "__NA"; only the branches below replace them, and
            // only when those fields are selected.
            mainInstance.TimeAgoByLastUpdate = mainInstance.TimeAgoByLastUpdateDetail = "__NA";

            if (_FieldSelector.IsSelected(() => mainInstance.EndDate))
            {
                // Any status other than 1 is handled as completed, as the inline note says. When
                // end_date is missing, the start date is used instead.
                if (bp_mi.status != 1) //completed instance.
                {
                    DateTime utcTime = DateTime.SpecifyKind(
                        bp_mi.end_date ?? bp_mi.start_date.Value,
                        DateTimeKind.Utc);

                    if (_FieldSelector.IsSelected(() => mainInstance.EndDate))
                    {
                        mainInstance.EndDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(utcTime, "UTC", dtCalc.TimeZone);
                    }                    

                    if (_FieldSelector.IsSelected(() => mainInstance.LastUpdateTime))
                    {
                        // For completed instances the last update time is the end date already
                        // converted to the caller's zone. This only works when EndDate is also
                        // selected, since this block sits inside the EndDate check.
                        mainInstance.LastUpdateTime = mainInstance.EndDate;
                    }

                    // The time-ago values come from the UTC end time, not from the converted local
                    // value.
                    Ago agoByLastUpdate = dtCalc.CalculateAgoTypeOfUTCTime(utcTime);
                    mainInstance.TimeAgoByLastUpdate = _FieldSelector.IsSelected(() => mainInstance.TimeAgoByLastUpdate) ? agoByLastUpdate.AgoType.ToString().ToLower() : "__NA";
                    mainInstance.TimeAgoByLastUpdateDetail = _FieldSelector.IsSelected(() => mainInstance.TimeAgoByLastUpdateDetail) ? agoByLastUpdate.AgoDetail : "__NA";
                }
            }

            // Status 1 is the case the completed branch excludes. Here the current steps and last
            // update come from the worker instances, independent of whether EndDate is selected.
            if (bp_mi.status == 1)
            {
                if (_FieldSelector.IsSelected(() => mainInstance.CurrentStepNames))
                {
                    // Takes the last history entry of each worker instance and keeps the step
                    // names of those whose trimmed status is "running" or "suspended". Worker
                    // instances with no history give null and are dropped.
                    mainInstance.CurrentStepNames = bp_mi.cf_bp_worker_instances
                        .Select(wi => wi.cf_bp_worker_instance_history.LastOrDefault())
                        .Where(h => h != null && (h.status.Trim() == "running" || h.status.Trim() == "suspended"))
                        .Select(h => h.cf_bp_steps.name).ToArray();
                }

                // The latest non-null update_date across worker instances. For example, updates at
                // 09:00 and 11:30 give 11:30. With none, the start date is used.
                DateTime? updateDateMax = bp_mi.cf_bp_worker_instances.Where(i => i.update_date != null).Select(i => i.update_date).Max();
                DateTime utcTime = DateTime.SpecifyKind(updateDateMax ?? bp_mi.start_date.Value, DateTimeKind.Utc);
                if (_FieldSelector.IsSelected(() => mainInstance.LastUpdateTime))
                {
                    mainInstance.LastUpdateTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(utcTime, "UTC", dtCalc.TimeZone);
                }

                // The time-ago values for active instances are measured from that latest worker
                // update in UTC.
                Ago agoByLastUpdate = dtCalc.CalculateAgoTypeOfUTCTime(utcTime);
                mainInstance.TimeAgoByLastUpdate = _FieldSelector.IsSelected(() => mainInstance.TimeAgoByLastUpdate) ? agoByLastUpdate.AgoType.ToString().ToLower() : "__NA";
                mainInstance.TimeAgoByLastUpdateDetail = _FieldSelector.IsSelected(() => mainInstance.TimeAgoByLastUpdateDetail) ? agoByLastUpdate.AgoDetail : "__NA";
            }

            if (_FieldSelector.IsSelected(() => mainInstance.MyLastActionTime))
            {
                // Finds the caller's newest submission by date_created. When there is none and the
                // caller is the initiator, the start date is used; otherwise MyLastActionTime
                // stays unset.
                cf_submissions mysubmission = bp_mi.cf_submissions.OrderByDescending(sub => sub.date_created).FirstOrDefault(s => s.cf_user_snapshot.sid == currentLogonUser.SID);
                if (mysubmission != null)
                {
                    mainInstance.MyLastActionTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(mysubmission.date_created, "UTC", dtCalc.TimeZone);
                }
                else if (bp_mi.cf_user_snapshot.sid == currentLogonUser.SID)
                {
                    mainInstance.MyLastActionTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(bp_mi.start_date.Value, "UTC", dtCalc.TimeZone);
                }
            }

            if (_FieldSelector.IsSelected(() => mainInstance.DataAdminRights))
            {
                // Reports the role result passed in: the single-instance Get passes the monitor
                // role check, the list Get always passes false.
                mainInstance.DataAdminRights = isDataAdmin;
            }

            return mainInstance;
        }
        /// <summary>
        /// Turns the primary and secondary sort settings into typed keys and calls the matching
        /// DoViewQuery overload. Each key type (string, byte, int or DateTime?) needs its own cast
        /// to the closed generic type, which gives sixteen branches for the pairs.
        /// </summary>
        private IEnumerable<cf_bp_main_instances> GetViewListQuery(
            Expression<Func<cf_bp_main_instances, bool>> where,
            IEntityContext appContext,
            int recordQueriedCount,
            int recordSkippedCount,
            string sortby,
            string lastQueryTime,
            string thenby,
            LfFormsUser currentLogonUser)
        {
            IEnumerable<cf_bp_main_instances> mainInstances = null;
            // Sort names come from GetSortingMode. An unknown or empty name falls to its default,
            // which sorts by latest worker update, descending.
            IQuerySortParameter sortingMode = GetSortingMode(sortby, currentLogonUser);
            // When no primary sort is given, the secondary is built from that same empty value, so
            // both resolve to the default key. Otherwise thenby is used.
            IQuerySortParameter thenbyMode = GetSortingMode(string.IsNullOrEmpty(sortby) ? sortby : thenby, currentLogonUser);

            // The branch is picked from the runtime key type. The final else in each group assumes
            // DateTime?, so a new key type added to GetSortingMode needs its own branch here or
            // the cast in that else throws InvalidCastException.
            if (sortingMode.SortKeyType == typeof(string))
            {
                QuerySortParameter<cf_bp_main_instances, string> sortingMode_string = (QuerySortParameter<cf_bp_main_instances, string>)sortingMode;
                if (thenbyMode.SortKeyType == typeof(string))
                {
                    QuerySortParameter<cf_bp_main_instances, string> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, string>)thenbyMode;
                    // Every branch passes the same filter, paging counts, preload mode and
                    // context; only the typed sort keys and directions differ.
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_string.SortKey, sortingMode_string.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else if (thenbyMode.SortKeyType == typeof(byte))
                {
                    QuerySortParameter<cf_bp_main_instances, byte> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, byte>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_string.SortKey, sortingMode_string.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else if (thenbyMode.SortKeyType == typeof(int))
                {
                    QuerySortParameter<cf_bp_main_instances, int> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, int>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_string.SortKey, sortingMode_string.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else
                {
                    QuerySortParameter<cf_bp_main_instances, DateTime?> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, DateTime?>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_string.SortKey, sortingMode_string.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
            }
            else if (sortingMode.SortKeyType == typeof(byte))
            {
                // Byte keys come from the priority sorts, whose key is a worker instance's
                // current_priority.
                QuerySortParameter<cf_bp_main_instances, byte> sortingMode_byte = (QuerySortParameter<cf_bp_main_instances, byte>)sortingMode;
                if (thenbyMode.SortKeyType == typeof(string))
                {
                    QuerySortParameter<cf_bp_main_instances, string> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, string>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_byte.SortKey, sortingMode_byte.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else if (thenbyMode.SortKeyType == typeof(byte))
                {
                    QuerySortParameter<cf_bp_main_instances, byte> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, byte>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_byte.SortKey, sortingMode_byte.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else if (thenbyMode.SortKeyType == typeof(int))
                {
                    QuerySortParameter<cf_bp_main_instances, int> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, int>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_byte.SortKey, sortingMode_byte.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else
                {
                    QuerySortParameter<cf_bp_main_instances, DateTime?> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, DateTime?>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_byte.SortKey, sortingMode_byte.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
            }
            else if (sortingMode.SortKeyType == typeof(int))
            {
                // Int keys come from the status sorts and from "initiator_self".
                QuerySortParameter<cf_bp_main_instances, int> sortingMode_int = (QuerySortParameter<cf_bp_main_instances, int>)sortingMode;
                if (thenbyMode.SortKeyType == typeof(string))
                {
                    QuerySortParameter<cf_bp_main_instances, string> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, string>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_int.SortKey, sortingMode_int.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else if (thenbyMode.SortKeyType == typeof(byte))
                {
                    QuerySortParameter<cf_bp_main_instances, byte> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, byte>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_int.SortKey, sortingMode_int.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else if (thenbyMode.SortKeyType == typeof(int))
                {
                    QuerySortParameter<cf_bp_main_instances, int> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, int>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_int.SortKey, sortingMode_int.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else
                {
                    QuerySortParameter<cf_bp_main_instances, DateTime?> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, DateTime?>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_int.SortKey, sortingMode_int.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
            }
            else
            {
                // Reached for every DateTime? key: the date sorts, my-last-action, start date and
                // the default.
                QuerySortParameter<cf_bp_main_instances, DateTime?> sortingMode_datetime = (QuerySortParameter<cf_bp_main_instances, DateTime?>)sortingMode;
                if (thenbyMode.SortKeyType == typeof(string))
                {
                    QuerySortParameter<cf_bp_main_instances, string> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, string>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_datetime.SortKey, sortingMode_datetime.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else if (thenbyMode.SortKeyType == typeof(byte))
                {
                    QuerySortParameter<cf_bp_main_instances, byte> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, byte>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_datetime.SortKey, sortingMode_datetime.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else if (thenbyMode.SortKeyType == typeof(int))
                {
                    QuerySortParameter<cf_bp_main_instances, int> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, int>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_datetime.SortKey, sortingMode_datetime.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
                else
                {
                    QuerySortParameter<cf_bp_main_instances, DateTime?> thenbyMode_string = (QuerySortParameter<cf_bp_main_instances, DateTime?>)thenbyMode;
                    mainInstances = _InstanceQueryObject.DoViewQuery(where,
                        sortingMode_datetime.SortKey, sortingMode_datetime.SortDirection, thenbyMode_string.SortKey, thenbyMode_string.SortDirection,
                        recordQueriedCount, recordSkippedCount, _InstancePreLoadingMode, appContext);
                }
            }
            // Stays null only if no branch assigned it; every branch above assigns a result, so a
            // value is always returned here.
            return mainInstances;
        }

        /// <summary>
        /// Maps a sort name to a key expression and a direction. Names not listed here, including
        /// null, fall to the default. Some keys use the caller's SID, so the result depends on the
        /// logged-on user.
        /// </summary>
        private IQuerySortParameter GetSortingMode(string sortingStr, LfFormsUser currentLogonUser)
        {
            switch (sortingStr)
            {
                // sort by last update_date, last dates are shown on top.
                case "date_des":
                    return new QuerySortParameter<cf_bp_main_instances, DateTime?>()
                    {
                        SortKey = (mi) => mi.cf_bp_worker_instances.Select(wi => wi.update_date).OrderByDescending(m => m).FirstOrDefault(),
                        SortDirection = SortDirection.Descending
                    };
                // sort by last update_date, last dates are shown at the bottom.
                case "date_asc":
                    return new QuerySortParameter<cf_bp_main_instances, DateTime?>()
                    {
                        SortKey = (mi) => mi.cf_bp_worker_instances.Select(wi => wi.update_date).OrderByDescending(m => m).FirstOrDefault(),
                        SortDirection = SortDirection.Ascending
                    };
                // my last action time desc
                case "my_last_action_des":
                    return new QuerySortParameter<cf_bp_main_instances, DateTime?>()
                    {
                        SortKey = (mi) => mi.cf_submissions
                        .Any(s => s.cf_user_snapshot.sid == currentLogonUser.SID)
                        ? mi.cf_submissions.Where(s => s.cf_user_snapshot.sid == currentLogonUser.SID).Select(s => s.date_created).Max()
                        : mi.start_date,
                        SortDirection = SortDirection.Descending
                    };
                // sort by initiation date descending, recent dates are shown on top.
                case "start_date_dec":
                    return new QuerySortParameter<cf_bp_main_instances, DateTime?>()
                    {
                        SortKey = (mi) => mi.start_date,
                        SortDirection = SortDirection.Descending
                    };
                // sort by initiation date ASC, recent dates are shown at the bottom.
                case "start_date_asc":
                    return new QuerySortParameter<cf_bp_main_instances, DateTime?>()
                    {
                        SortKey = (mi) => mi.start_date,
                        SortDirection = SortDirection.Ascending
                    };
                // sort by title Alphabetically.
                case "title_des":
                    // Sorts by title, reverse alphabetical.
                    return new QuerySortParameter<cf_bp_main_instances, string>()
                    {
                        SortKey = (mi) => mi.title,
                        SortDirection = SortDirection.Descending
                    };
                case "title_asc":
                    return new QuerySortParameter<cf_bp_main_instances, string>()
                    {
                        SortKey = (mi) => mi.title,
                        SortDirection = SortDirection.Ascending
                    };
                // Key is the lowest current_priority among the instance's worker instances,
                // ascending.
                case "priority_asc":
                    return new QuerySortParameter<cf_bp_main_instances, byte>()
                    {
                        SortKey = (mi) => mi.cf_bp_worker_instances.OrderBy(wi => wi.current_priority).FirstOrDefault().current_priority,
                        SortDirection = SortDirection.Ascending
                    };
                // Key is the highest current_priority among the instance's worker instances,
                // descending.
                case "priority_des":
                    return new QuerySortParameter<cf_bp_main_instances, byte>()
                    {
                        SortKey = (mi) => mi.cf_bp_worker_instances.OrderByDescending(wi => wi.current_priority).FirstOrDefault().current_priority,
                        SortDirection = SortDirection.Descending
                    };
                // Key is the alphabetically first step name among the worker instances.
                case "stepName_asc":
                    return new QuerySortParameter<cf_bp_main_instances, string>()
                    {
                        SortKey = (mi) => mi.cf_bp_worker_instances.OrderBy(wi => wi.cf_bp_steps.name).FirstOrDefault().cf_bp_steps.name,
                        SortDirection = SortDirection.Ascending
                    };
                // Key is the alphabetically last step name among the worker instances, descending.
                case "stepName_des":
                    return new QuerySortParameter<cf_bp_main_instances, string>()
                    {
                        SortKey = (mi) => mi.cf_bp_worker_instances.OrderByDescending(wi => wi.cf_bp_steps.name).FirstOrDefault().cf_bp_steps.name,
                        SortDirection = SortDirection.Descending
                    };
                case "process_des":
                    return new QuerySortParameter<cf_bp_main_instances, string>()
                    {
                        SortKey = (mi) => mi.cf_bp_processes.cf_business_processes.name,
                        SortDirection = SortDirection.Descending
                    };
                case "process_asc":
                    return new QuerySortParameter<cf_bp_main_instances, string>()
                    {
                        SortKey = (mi) => mi.cf_bp_processes.cf_business_processes.name,
                        SortDirection = SortDirection.Ascending
                    };
                // Descending on display name only. Unlike "initiator_asc", there is no username
                // fallback and no preference for the caller's own instances.
                case "initiator_des":
                    return new QuerySortParameter<cf_bp_main_instances, string>()
                    {
                        SortKey = (mi) => mi.cf_user_snapshot.displayname,
                        SortDirection = SortDirection.Descending
                    };
                // The key puts a space before the caller's own entries and "!" before everyone
                // else's, then adds the display name, or the username when the display name is
                // null. A space (U+0020) precedes "!" (U+0021) in ordinal order, so with ascending
                // order the caller's instances come first, e.g. " Ann" before "!Bob".
                case "initiator_asc":
                    return new QuerySortParameter<cf_bp_main_instances, string>()
                    {
                        SortKey = (mi) => (mi.cf_user_snapshot.sid == currentLogonUser.SID ? " " : "!") + (mi.cf_user_snapshot.displayname != null ? mi.cf_user_snapshot.displayname : mi.cf_user_snapshot.username),
                        SortDirection = SortDirection.Ascending
                    };
                // Sorts by the instance status value as an int.
                case "status_des":
                    return new QuerySortParameter<cf_bp_main_instances, int>()
                    {
                        SortKey = (mi) => mi.status,
                        SortDirection = SortDirection.Descending
                    };
                case "status_asc":
                    return new QuerySortParameter<cf_bp_main_instances, int>()
                    {
                        SortKey = (mi) => mi.status,
                        SortDirection = SortDirection.Ascending
                    };
                // Key is 1 for instances the caller started and 0 otherwise. Descending order
                // lists the caller's own instances first, and ties among them are left to the
                // secondary sort.
                case "initiator_self":
                    return new QuerySortParameter<cf_bp_main_instances, int>()
                    {
                        SortKey = mi => (mi.cf_user_snapshot.sid == currentLogonUser.SID) ? 1 : 0,
                        SortDirection = SortDirection.Descending
                    };
                // The fallback for any other name: newest worker update first, the same as
                // "date_des".
                default:
                    return new QuerySortParameter<cf_bp_main_instances, DateTime?>()
                    {
                        SortKey = (mi) => mi.cf_bp_worker_instances.Select(wi => wi.update_date).OrderByDescending(m => m).FirstOrDefault()
                        ,
                        SortDirection = SortDirection.Descending
                    };
            }
        }
    }
}
