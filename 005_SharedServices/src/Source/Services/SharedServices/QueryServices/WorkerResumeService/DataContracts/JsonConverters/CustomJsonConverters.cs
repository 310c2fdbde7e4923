/*
 * Turns worker-resume records into API data contracts and answers three kinds of request: one
 * record by id with a permission check, every record of one worker instance, and a filtered,
 * sorted, paged list with an optional total count. Constructors store the context and the query
 * parameters, then IntializeSubServices creates the instance, worker-instance, user and team
 * services that conversion uses. Each query path first calls UpdateApprovalList so the parameters
 * get the caller's SID; GetFilterCriteria then builds one expression tree that the paged view
 * query and the count query both use. Conversion runs through a delegate chain built once by
 * DCConverter from the selected fields and cached in DCFunction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using FormsResource.Properties;
using System.Linq.Expressions;
using Newtonsoft.Json;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels.QueryObjects;
using Forms.Persistence.EntityFramework.Repositories;
using TeamSetting = QuaraZo.EntityModels.TeamSettings;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WorkerResumeServices : ApiQueryServices
    {
        #region Fields

        /// <summary>
        /// Threshold on how many instance ids match the instance-name text when a step-name filter
        /// is also given: at or below it the filter becomes a Contains over the fetched id list,
        /// above it the filter falls back to a title substring match on the joined main instance.
        /// </summary>
        private const int INSTANCE_QUERY_LIMIT = 5000;
        /// <summary>
        /// Threshold on the number of initiator snapshot ids: above it a plain list Contains
        /// expression is used, at or below it the expression is built by FastContains over the
        /// property path.
        /// </summary>
        private const int LARGE_OR_EXPRESSION_LIMIT = 200;

        /// <summary>
        /// Created in every constructor; GetCount and the paged Get pass the composed filter to its
        /// DoQueryForCounts, and GetViewListQuery passes the same filter plus sorting and paging to
        /// its DoViewQuery.
        /// </summary>
        private WorkerResumeQueryObject _WorkerResumeQueryObject;  // where all the query magic happens
        /// <summary>
        /// Drives field selection, listing modes and the owner, approval, status and offline
        /// filters. UpdateApprovalList changes it through ReplaceSelfWithSID before every query, so
        /// all calls on one service instance share and alter this object.
        /// </summary>
        private QuaraZo.SharedServices.QueryServices.QueryParameters.IWorkerResumeQueryParameters _WorkerResumeQueryParameters;

        /// <summary>
        /// Created only when InstanceListingMode is not NONE; DCConverter adds instance conversion
        /// under the same condition, so the two checks have to stay in step.
        /// </summary>
        private InstanceServices _InstanceQueryService; //in case the queried worker resume population set also includes instance information
        /// <summary>
        /// Created whenever WorkerInstanceListingMode is not NONE, but DCConverter uses it only
        /// when that mode is ALL.
        /// </summary>
        private WorkerInstanceServices _WorkerInstanceQueryService; //in case the queried worker resume population set also includes worker instance information
        /// <summary>
        /// Backing field for the lazily created _UserService property; IntializeSubServices
        /// overwrites it whenever a context is present.
        /// </summary>
        private QuaraZo.SharedServices.QueryServices.UserServices _userService;

        //We hold our breath that these will be lazily instantiated!
        private UserServices _UserService { get { if (_userService == null) { _userService = new UserServices(_WebApiContext, "all", "all", "", "", "", ""); } return _userService; } set => _userService = value; }
        /// <summary>
        /// Backing field for _TeamQueryService; when nothing has been assigned, the getter below
        /// fills it on first read with a fixed field list.
        /// </summary>
        private TeamServices _teamService;
        /// <summary>
        /// Built lazily with a fixed field list that includes settings and the caller's rights.
        /// IntializeSubServices replaces it with one built from TeamFields when Team or Approvers
        /// is selected, so which field list is used depends on the construction path.
        /// </summary>
        private TeamServices _TeamQueryService { get { if (_teamService == null) { _teamService = new TeamServices(_WebApiContext, "id,name,yourAdminRights,yourMemberRights,settings", "none", "none", "none"); } return _teamService; } set => _teamService = value; }

        #endregion Fields

        #region Properties

        /// <summary>
        /// Cache for _FieldSelector; it stays null until the query parameters are non-null.
        /// </summary>
        private IFieldsSelector _fieldSelector;

        /// <summary>
        /// Returns the query parameters themselves as the field selector. The first non-null value
        /// is cached and kept even if _WorkerResumeQueryParameters is replaced later; while the
        /// parameters are null this returns null.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _WorkerResumeQueryParameters != null)
                {
                    _fieldSelector = _WorkerResumeQueryParameters;
                }

                return _fieldSelector;
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Takes prebuilt parameters. The context has to be stored before IntializeSubServices
        /// runs, because that method passes _WebApiContext to every sub-service it creates.
        /// </summary>
        public WorkerResumeServices(IWebApiContext webContext, QuaraZo.SharedServices.QueryServices.QueryParameters.IWorkerResumeQueryParameters param)
        {
            this._WebApiContext = webContext;
            this._WorkerResumeQueryParameters = param;
            // A new query object per service instance, so no query state is shared between
            // services.
            _WorkerResumeQueryObject = new QuaraZo.EntityModels.QueryObjects.WorkerResumeQueryObject();

            // Runs last because it reads both the parameters and the context set above.
            IntializeSubServices();
        }

        /// <summary>
        /// Builds the parameters from raw strings but never sets _WebApiContext, so
        /// IntializeSubServices sees whatever the base class holds. If that is null, the user and
        /// team services are not created there and are left to the lazy getters.
        /// </summary>
        public WorkerResumeServices(
            string workerResumeMode, string workerResume_fields,

            string filterByAssignedUsers,

            string workerMode, string worker_fields,
            string instanceMode, string instance_fields,
            string instanceStatus = "", string workerStatus = "", string filterByTaskOwner = "", string offline = "all")
        {
            _WorkerResumeQueryObject = new QuaraZo.EntityModels.QueryObjects.WorkerResumeQueryObject();

            // Argument order follows the parameter list, with offline and an empty final argument
            // appended; the defaults give empty status and owner filters and an offline mode of
            // "all".
            _WorkerResumeQueryParameters = new QueryParameters.WorkerResumeQueryParameters(
                        workerResumeMode, workerResume_fields,

                        filterByAssignedUsers,

                        workerMode, worker_fields
                        ,
                        instanceMode, instance_fields
                        ,
                        instanceStatus, workerStatus ,
                        filterByTaskOwner,
                        offline, "");

            // Sub-services are created from the freshly built parameters; the instance and
            // worker-instance services receive the current _WebApiContext value.
            IntializeSubServices();
        }

        /// <summary>
        /// Same as the string-based constructor above, but the context is stored first, so every
        /// sub-service and the field-dependent team service get it.
        /// </summary>
        public WorkerResumeServices(IWebApiContext webContext,
            string workerResumeMode, string workerResume_fields,

            string filterByAssignedUsers,

            string workerMode, string worker_fields,
            string instanceMode, string instance_fields,
            string instanceStatus = "", string workerStatus = "", string filterByTaskOwner = "", string offline = "all")
        {
            _WebApiContext = webContext;
            _WorkerResumeQueryObject = new QuaraZo.EntityModels.QueryObjects.WorkerResumeQueryObject();

            _WorkerResumeQueryParameters = new QueryParameters.WorkerResumeQueryParameters(
                        workerResumeMode, workerResume_fields,

                        filterByAssignedUsers,

                        workerMode, worker_fields
                        ,
                        instanceMode, instance_fields
                        ,
                        instanceStatus, workerStatus ,
                        filterByTaskOwner,
                        offline, "");

            // With the context set, this also creates the user service and, if Team or Approvers
            // is selected, a team service built from TeamFields.
            IntializeSubServices();
        }

        #endregion Constructors

        #region Public Props

        /// <summary>
        /// True only when resumes, instances and worker instances are all in NONE listing mode,
        /// meaning the request asks for nothing from this population.
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return _WorkerResumeQueryParameters.InstanceListingMode == QueryParameters.InstanceListingMode.NONE
                        && _WorkerResumeQueryParameters.WorkerInstanceListingMode == QueryParameters.WorkerInstanceListingMode.NONE
                        && _WorkerResumeQueryParameters.WorkerResumeListingMode == QueryParameters.WorkerResumeListingMode.NONE;
            }
        }

        #endregion Public Props

        #region Protected Setup

        /// <summary>
        /// Creates helper services only for the parts the parameters request; with null parameters
        /// nothing is created. The instance service gets the selected instance fields as a
        /// comma-joined list plus the instance status filter.
        /// </summary>
        protected void IntializeSubServices()
        {
            if (_WorkerResumeQueryParameters != null)
            {
                if (_WorkerResumeQueryParameters.InstanceListingMode != QueryParameters.InstanceListingMode.NONE)
                {
                    _InstanceQueryService = new InstanceServices(this._WebApiContext, string.Join(",", _WorkerResumeQueryParameters.InstanceFields), "", "", "", "", "", _WorkerResumeQueryParameters.InstanceStatus);
                }

                if (_WorkerResumeQueryParameters.WorkerInstanceListingMode != QueryParameters.WorkerInstanceListingMode.NONE)
                {
                    // The worker-instance service gets the selected worker-instance fields and a
                    // fixed field list for its nested step data, so every converted worker
                    // instance carries those step settings.
                    _WorkerInstanceQueryService = new WorkerInstanceServices(_WebApiContext, "all", string.Join(",", _WorkerResumeQueryParameters.WorkerInstanceFields), "none",
                        "", "all", "name,isReassignEnabled,directApproval,submitBtn,approveBtn,rejectBtn,autoOffline,allowSaveDraftBtnForTaskReview", "none");
                }

                // The user and team services are created only with a context; without one, the
                // lazy getters build them on first use.
                if (_WebApiContext != null)
                {
                    _UserService = new UserServices(_WebApiContext, "all", "all", "", "", "", "");
                    // This instance only serves as the target of the property-selecting lambdas
                    // that IsSelected inspects; its values are never read.
                    WorkerResumeDC selector = new WorkerResumeDC();

                    // A team service with the caller's TeamFields is needed only when teams are
                    // converted, either directly as Team or as team approvers inside Approvers.
                    if (this._FieldSelector.IsSelected<TeamDC>(() => selector.Team) || this._FieldSelector.IsSelected<List<WorkerResumeApproverDC>>(() => selector.Approvers))
                    {
                        _TeamQueryService = new TeamServices(this._WebApiContext, _WorkerResumeQueryParameters.TeamFields, "none", "none", "none");

                    }
                }
            }
            
        }

        #endregion Protected Setup

        #region Public Query Method

        /// <summary>
        /// Looks the id up in the live table first. A miss there that is found in the archive
        /// throws the error code the archived row reports, tagged with its business process id; a
        /// miss in both tables throws not-found. A live row is returned only if the caller can view
        /// the task by SID or has performance-dashboard view rights on the row's business process.
        /// </summary>
        public WorkerResumeDC Get(IWebApiContext webApiContext, string workerResumeId)
        {
            cf_bp_worker_instnc_to_resume cf_itr = webApiContext.WorkerInstanceToResumeRepository.Find(workerResumeId);
            if (cf_itr == null)
            {
                cf_bp_worker_instnc_to_resume_archive cf_itr_archive = webApiContext.WorkerInstanceToResumeArchiveRepository.Find(workerResumeId);
                if (cf_itr_archive == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.WorkerResumeNotFound);
                }

                // The archived row decides which error applies, so callers get a specific reason
                // instead of a generic not-found.
                FormsErrorCode errorCode = cf_itr_archive.GetErrorCodeForInvalidResume();
                // The business process id is looked up from the archived worker instance's current
                // process id, so the error names the process the resume belonged to.
                throw LFFormsExceptionFactory.Current.NewException(webApiContext.BusinessProcessRepository.GetBusinessProcessIdByProcessId(cf_itr_archive.cf_bp_worker_instances.current_process_id), errorCode);
            }

            // The two permission routes are alternatives: the row's own SID check is tried first,
            // and the dashboard-rights check runs only when that fails.
            if (cf_itr.CanViewTaskUsingSid(webApiContext.CurrentLogonUserStub.SID)
                || LfFormsRoles.Current.HasDashboardViewAccess(webApiContext.AppContext,cf_itr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.Value, DashboardType.PerformanceDashboard
                ))
            {
                return ConvertToDataContract(webApiContext, cf_itr);
            }
            else
            {
                // Reached when the row exists but neither permission route grants access.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserMissingRequiredRight);
            }
        }

        /// <summary>
        /// Converts every resume attached to the given worker instance, in collection order, with
        /// no filtering, paging or permission check. UpdateApprovalList still runs first, so a call
        /// without a logged-on user throws before any conversion.
        /// </summary>
        public WorkerResumeDCList Get(IWebApiContext webApiContext, cf_bp_worker_instances wi)
        {
            UpdateApprovalList(webApiContext);

            WorkerResumeDCList wrList = new WorkerResumeDCList();

            foreach (var cf_itr in wi.cf_bp_worker_instnc_to_resume)
            {
                wrList.Add(ConvertToDataContract(webApiContext, cf_itr));
            }

            return wrList;
        }

        /// <summary>
        /// Uses the same GetFilterCriteria call as the paged Get, so the count matches the list for
        /// the same filter arguments; the paging and sort arguments are accepted but not used here.
        /// </summary>
        public int GetCount(IWebApiContext webApiContext,
            int recordQueriedCount, int recordSkippedCount, string sort, string thenby, string filterByStepName, string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string filterByAvailableTo, string filterByTaskOwnerName,
            string filterByTeamName,  string lastQueryTime, bool FilterOr, string teamIds)
        {
            var appContext = webApiContext.AppContext;
            // Has to run before GetFilterCriteria, which reads the Owner and Approval values this
            // call may change.
            UpdateApprovalList(webApiContext);

            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where = GetFilterCriteria(appContext, filterByStepName, filterByBPName, filterByInstanceName, filterByInitiatorName, filterByAvailableTo, filterByTaskOwnerName, filterByTeamName,  lastQueryTime, FilterOr, teamIds);
            int totalCount = _WorkerResumeQueryObject.DoQueryForCounts(where, appContext);
            return totalCount;
        }
        /// <summary>
        /// Builds the filter once and uses it for both the page query and the optional count. With
        /// doCount false the second query is skipped and TotalCount keeps its default value.
        /// </summary>
        public WorkerResumeDCListResponse Get(IWebApiContext webApiContext,
            int recordQueriedCount, int recordSkippedCount, string sort, string thenby, string filterByStepName, string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string filterByAvailableTo, string filterByTaskOwnerName,
            string filterByTeamName,  string lastQueryTime, bool FilterOr, string teamIds, bool doCount=true)
        {
            var appContext = webApiContext.AppContext;
            UpdateApprovalList(webApiContext);

            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where = GetFilterCriteria(appContext, filterByStepName, filterByBPName, filterByInstanceName, filterByInitiatorName, filterByAvailableTo, filterByTaskOwnerName, filterByTeamName, lastQueryTime, FilterOr,teamIds);

            WorkerResumeDCListResponse wrListRespond = new WorkerResumeDCListResponse();

            wrListRespond.WorkerResumeDCList = new WorkerResumeDCList();
            // Paging and sorting are applied by the query object; each returned entity is then
            // converted through the cached delegate.
            var queryResult = GetViewListQuery(where, appContext, recordQueriedCount, recordSkippedCount, sort, thenby, lastQueryTime, webApiContext.CurrentLogonUserStub);
            foreach (var cf_itr in queryResult)
            {
                wrListRespond.WorkerResumeDCList.Add(ConvertToDataContract(webApiContext, cf_itr));
            }
            if (doCount)
            {
                // The count ignores paging, so it reports every matching record, not only the ones
                // on this page.
                wrListRespond.TotalCount = _WorkerResumeQueryObject.DoQueryForCounts(where, appContext);
            }
            
            return wrListRespond;
        }
        #endregion Public Query Methods

        #region Private Utility Methods

        /// <summary>
        /// Guards every query path: with no logged-on user it throws ArgumentNullException;
        /// otherwise it passes the caller's SID to the parameters through ReplaceSelfWithSID before
        /// the filter is built.
        /// </summary>
        private void UpdateApprovalList(IWebApiContext webApiContext)
        {
            var currentLogonUser = webApiContext.CurrentLogonUserStub;
            if (currentLogonUser == null)
            {
                throw new ArgumentNullException(nameof(currentLogonUser));
            }
            else
            {
                _WorkerResumeQueryParameters.ReplaceSelfWithSID(currentLogonUser.SID);
            }
        }

        /// <summary>
        /// Cached converter. It is built on the first ConvertToDataContract call and reused, so
        /// field selection and listing modes are read only once; later changes to the parameters do
        /// not change conversion.
        /// </summary>
        private Func<cf_bp_worker_instnc_to_resume, WorkerResumeDC> DCFunction;

        /// <summary>
        /// Reads the field selection once and builds a multicast Action with one delegate per
        /// selected field, added in the order below. The returned function creates a new
        /// WorkerResumeDC and runs the whole chain on it. For example, with only StepId selected,
        /// the result has StepId set, ResumeId and StepName both "__NA", and every other field at
        /// its default.
        /// </summary>
        private Func<cf_bp_worker_instnc_to_resume, WorkerResumeDC> DCConverter()
        {
            // Starting from a no-op delegate means the chain is never null, whatever the
            // selection.
            Action<cf_bp_worker_instnc_to_resume, WorkerResumeDC> dcActionBuilder = delegate (cf_bp_worker_instnc_to_resume x, WorkerResumeDC s) { };
            // Used only as the target of the property-selecting expressions passed to IsSelected.
            WorkerResumeDC wrDC = new WorkerResumeDC();

            if (_FieldSelector.IsSelected<string>(() => wrDC.ResumeId))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.ResumeId = cf_itr.resume_id;
                };
            }
            else
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    // ResumeId and StepName get this marker when not selected; every other
                    // unselected field keeps its type default.
                    workerResume.ResumeId = "__NA";
                };
            }


            if (_FieldSelector.IsSelected<int>(() => wrDC.WorkerInstanceId))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.WorkerInstanceId = cf_itr.worker_instance_id;
                };
            }

            if (_FieldSelector.IsSelected<int>(() => wrDC.WorkerInstanceId))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.WorkerInstanceId = cf_itr.worker_instance_id;
                };
            }

            if (_FieldSelector.IsSelected<int>(() => wrDC.StepId))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.StepId = cf_itr.step_id;
                };
            }

            if (_FieldSelector.IsSelected<string>(() => wrDC.StepName))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.StepName = cf_itr.step_name;
                };
            }
            else
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.StepName = "__NA";
                };
            }

            if (_FieldSelector.IsSelected<int?>(() => wrDC.FormId))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.FormId = cf_itr.form_id;
                };
            }

            if (_FieldSelector.IsSelected<int>(() => wrDC.ResumeCount))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.ResumeCount = cf_itr.resume_count;
                };
            }

            if (_FieldSelector.IsSelected<int>(() => wrDC.Status))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    // The entity status is an enum; the contract carries its integer value.
                    workerResume.Status = (int)cf_itr.status;
                };
            }

            if (_FieldSelector.IsSelected<int?>(() => wrDC.LastSubmissionId))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.LastSubmissionId = cf_itr.last_submission_id;
                };
            }

            if (_FieldSelector.IsSelected<int?>(() => wrDC.DraftId))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.DraftId = cf_itr.draft_id;
                };
            }

            if (_FieldSelector.IsSelected<int?>(() => wrDC.TeamId))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.TeamId = cf_itr.team_id;
                };
            }

            if (_FieldSelector.IsSelected<TeamDC>(() => wrDC.Team))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    // Team stays null when the navigation property is null, even when the field is
                    // selected.
                    if (cf_itr.team != null)
                    {
                        workerResume.Team = this._TeamQueryService.ConvertToDataContract(cf_itr.team, -1, 0, "");
                    }
                };
            }

            if (_FieldSelector.IsSelected<UserDC>(() => wrDC.Owner))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    // Unowned tasks leave Owner null.
                    if (cf_itr.task_owner_snapshot != null)
                    {
                        workerResume.Owner = this._UserService.ConvertToDataContract(cf_itr.task_owner_snapshot, "");
                    }
                };
            }

            if (_FieldSelector.IsSelected<List<WorkerResumeApproverDC>>(() => wrDC.Approvers))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    // A user snapshot takes precedence over a team on each approver row; rows with
                    // neither are skipped. An empty list is still assigned when nothing qualifies,
                    // so a selected Approvers field is never null.
                    List<WorkerResumeApproverDC> approvers = new List<WorkerResumeApproverDC>();
                    foreach (var x in cf_itr.cf_bp_instance_approvers)
                    {
                        if (x.cf_user_snapshot != null)
                        {
                            approvers.Add(new WorkerResumeApproverDC(this._UserService.ConvertToDataContract(x.cf_user_snapshot, "")));
                        }
                        else if (x.team != null)
                        {
                            if(this._TeamQueryService == null) {
                                this._TeamQueryService = new TeamServices(this._WebApiContext, "id,name,avatar", "", "", "");
                            }
                            approvers.Add(new WorkerResumeApproverDC(this._TeamQueryService.ConvertToDataContract(x.team, -1, 0, "")));
                        }
                    }
                    workerResume.Approvers = approvers;
                };
            }

            if (_FieldSelector.IsSelected<DateTime?>(() => wrDC.DueDate))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    if (cf_itr.due_date.HasValue)
                    {
                        // Dates are localized for the caller taken from the stored context, not
                        // from the webApiContext argument of ConvertToDataContract; a missing due
                        // date leaves DueDate null.
                        workerResume.DueDate = _WebApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_itr.due_date.Value);
                    }
                };
            }

            if (_FieldSelector.IsSelected<int?>(() => wrDC.Priority))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    // current_priority is a byte in the entity (see the priority sort keys) and is
                    // widened to int here.
                    workerResume.Priority = (int)cf_itr.current_priority;
                };
            }

            if (_FieldSelector.IsSelected<DateTime?>(() => wrDC.DateCreated))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    // Unlike DueDate and AssignDate, this reads the value without a null check, so
                    // it relies on date_created always having a value.
                    workerResume.DateCreated = _WebApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_itr.date_created.Value);
                };
            }

            if (_FieldSelector.IsSelected<DateTime?>(() => wrDC.AssignDate))
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    // A null assign date stays null; otherwise it is localized like the other
                    // dates.
                    workerResume.AssignDate = cf_itr.assign_date == null ? (DateTime?)null : _WebApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_itr.assign_date.Value);
                };
            }

            if(_WorkerResumeQueryParameters.InstanceListingMode != QueryParameters.InstanceListingMode.NONE)
            {
                // QUICK uses the lighter quick conversion of the main instance; any other non-NONE
                // mode uses the full conversion with the current user.
                if (_WorkerResumeQueryParameters.InstanceListingMode == QueryParameters.InstanceListingMode.QUICK)
                {
                    dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                    {
                        workerResume.instance = _InstanceQueryService.QuickConvertToDataContract(cf_itr.cf_bp_worker_instances.cf_bp_main_instances);
                    };
                }
                else
                {
                    dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                    {
                        workerResume.instance = _InstanceQueryService.ConvertToDataContract(cf_itr.cf_bp_worker_instances.cf_bp_main_instances, _WebApiContext.CurrentLogonUserStub);
                    };
                }
                
            }

            // Worker-instance data is attached only in ALL mode, even though the service exists
            // for any non-NONE mode.
            if (_WorkerResumeQueryParameters.WorkerInstanceListingMode == QueryParameters.WorkerInstanceListingMode.ALL)
            {
                dcActionBuilder += delegate (cf_bp_worker_instnc_to_resume cf_itr, WorkerResumeDC workerResume)
                {
                    workerResume.workerInstance = _WorkerInstanceQueryService.ConvertToDataContract(cf_itr.cf_bp_worker_instances);
                };
            }

            // Each call yields a new contract, so results do not share state; the captured chain
            // is the only thing reused.
            return delegate (cf_bp_worker_instnc_to_resume s)
            {
                var workerResumeDC = new WorkerResumeDC();
                dcActionBuilder(s, workerResumeDC);
                return workerResumeDC;
            };
        }

        /// <summary>
        /// Builds the converter on first use and applies it. The conversion reads _WebApiContext,
        /// not the webApiContext passed in here.
        /// </summary>
        public virtual WorkerResumeDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_worker_instnc_to_resume cf_itr)
        {
            if (DCFunction == null)
            {
                this.DCFunction = this.DCConverter();
            }

            return this.DCFunction(cf_itr);
        }
        /// <summary>
        /// Starts from a base predicate and ANDs on the lastQueryTime, offline, owner, approval,
        /// status and team-id filters. The text filters are then folded into a separate filterWhere
        /// with AND, or with OR when FilterOr is set, and ANDed onto the base. Example: FilterOr
        /// with step text "a" and instance text "b" gives base AND (false OR step contains "a" OR
        /// title contains "b").
        /// </summary>
        protected Expression<Func<cf_bp_worker_instnc_to_resume, bool>> GetFilterCriteria(IEntityContext appContext, string filterByStepName, string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string filterByAvailableTo, string filterByTaskOwnerName, string filterByTeamName,  string lastQueryTime, bool FilterOr, string teamIds)
        {
            // The user SID comes from the stored context, while the repositories query the
            // appContext passed in.
            var userSid = _WebApiContext.CurrentLogonUserStub.SID;
            var teamRepo = new TeamRepository(appContext);
            var userRepo = new UserRepository(appContext);

            

            // Every query excludes resumes whose main instance has had its submission data
            // removed.
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.submission_data_removed == false;
            if (string.IsNullOrEmpty(lastQueryTime) == false)
            {
                DateTime lastQueryDateTime;
                // Text that does not parse is ignored. When it parses, only records whose worker
                // instance was updated strictly before that time are kept.
                if (DateTime.TryParse(lastQueryTime.Trim(), out lastQueryDateTime))
                {
                    where = where.And(wr => wr.cf_bp_worker_instances.update_date < lastQueryDateTime);
                }
            }

            // ONLYAUTOOFFLINE keeps steps whose auto_offline is 1 and NOTAUTOOFFLINE those whose
            // value is 0; any other offline mode adds no condition.
            if (_WorkerResumeQueryParameters.BPOfflineFilter == QuaraZo.SharedServices.QueryServices.QueryParameters.BPOfflineFilter.ONLYAUTOOFFLINE)
            {
                where = where.And(wr => wr.cf_bp_worker_instances.cf_bp_steps.auto_offline == 1);
            }
            else if (_WorkerResumeQueryParameters.BPOfflineFilter == QuaraZo.SharedServices.QueryServices.QueryParameters.BPOfflineFilter.NOTAUTOOFFLINE)
            {
                where = where.And(wr => wr.cf_bp_worker_instances.cf_bp_steps.auto_offline == 0);
            }

            //Filter By Task Owner
            if (string.IsNullOrEmpty(_WorkerResumeQueryParameters.Owner) == false)
            {
                // The NONE value selects unowned tasks only; any other value matches the owner
                // snapshot's SID exactly.
                if (_WorkerResumeQueryParameters.Owner == NONE)
                {
                    where = where.And(wr => wr.task_owner_snapshot == null);
                }
                else
                {
                    where = where.And(wr => wr.task_owner_snapshot != null && _WorkerResumeQueryParameters.Owner == wr.task_owner_snapshot.sid);
                }
            }

            //Filter By Approved
            if (string.IsNullOrEmpty(_WorkerResumeQueryParameters.Approval) == false)
            {
                // Gathers every user snapshot id for the approval SID, plus the ids of teams where
                // that SID is an admin member and the team's SelfRemoval setting bit is set.
                var snapShotIdList = userRepo.GetSnapshotsBySid(_WorkerResumeQueryParameters.Approval).Select(x => (int?)x.id).ToList();
                var teams = teamRepo.GetTeamsByFilter(t => t.team_member.Any(m => m.cf_users.sid == _WorkerResumeQueryParameters.Approval && m.admin_rights == TeamAdminRights.Admin) && ((TeamSetting.SelfRemoval & t.settings) != 0));
                var teamList = teams.Select(x => (int?)x.id).ToList();


                // With no owner filter, a record matches if it is unowned and lists one of the
                // user's snapshots as an approver, or has one of those teams as an approver, or is
                // owned by the approval SID. Because && binds tighter than ||, the team branch
                // does not check ownership.
                if (string.IsNullOrEmpty(_WorkerResumeQueryParameters.Owner))
                {
                    where = where.And(wr =>
                            wr.cf_bp_instance_approvers.Any(x => x.user_snapshot_id != null && snapShotIdList.Contains(x.user_snapshot_id) && wr.task_owner_snapshot == null
                                                                || x.user_snapshot_id == null && x.team_id != null && teamList.Contains(x.team_id)) ||
                            wr.task_owner_snapshot != null && wr.task_owner_snapshot.sid == _WorkerResumeQueryParameters.Approval);
                }
                else if (_WorkerResumeQueryParameters.Owner == NONE)
                {
                    where = where.And(wr =>
                            wr.cf_bp_instance_approvers.Any(x => x.user_snapshot_id != null
                            && snapShotIdList.Contains(x.user_snapshot_id) && wr.task_owner_snapshot == null
                            || x.user_snapshot_id == null && x.team_id != null && teamList.Contains(x.team_id)));
                }
                else
                {
                    where = where.And(wr => wr.task_owner_snapshot != null && wr.task_owner_snapshot.sid == _WorkerResumeQueryParameters.Approval);
                }

            }

            //Filter By worker resume status
            if (_WorkerResumeQueryParameters.WorkerResumeStatus.Length > 0)
            {
                where = where.And(QuaraZo.EntityModels.QueryObjects.Utility.FastContains<cf_bp_worker_instnc_to_resume, WorkerInstanceToResumeStatus>(_WorkerResumeQueryParameters.WorkerResumeStatus, "status"));
            }

            // filter by team id if exist
            List<int> teamIdList = null;
            // A comma-separated list of integers; int.Parse throws FormatException on any entry
            // that is not a number, including an empty entry such as the one after a trailing
            // comma.
            if (string.IsNullOrWhiteSpace(teamIds) == false)
            {
                teamIdList = teamIds.Split(',').Select(f => int.Parse(f)).ToList();
                if (teamIdList.Count > 0)
                {
                    // only cares about the teams on the list user belongs to
                    var belongToTeams = teamRepo.GetTeamsByFilter(t => teamIdList.Contains(t.id) && t.team_member.Any(m => m.leave_date == null && m.cf_users.sid == userSid));
                    var belongToTeamIds = belongToTeams.Select(t => t.id).ToList();

                    // check if user belongs to any of those team he/she is asking, and can view other members' tasks
                    var userBelongsToAnyTeam = belongToTeams.Any(t => t.team_member.Any(a => (a.cf_users.sid == userSid) && (a.leave_date == null) && (a.admin_rights != TeamAdminRights.Admin)) && ((t.settings & TeamSetting.SelfRemoval) == 0));
                    // True if any requested team id is one the user is not a current member of.
                    var userUsesAnonymousTeam = teamIdList.Except(belongToTeamIds).Any();


                    // In either case, results are limited to tasks the user owns or can take
                    // directly as an approver. For example, for ids "3,7" where the user is a
                    // non-admin member of 3 only, team 7 counts as anonymous, so unowned
                    // team-approver tasks are not added, and team_id must also be 3 or 7. When
                    // neither flag holds, only the team-id condition applies.
                    if (userBelongsToAnyTeam || userUsesAnonymousTeam)
                    {
                        // normal users can only see their task or the task assigned to them as approvers
                        Expression<Func<cf_bp_worker_instnc_to_resume, bool>> tempFilter = wr =>
                            (wr.task_owner_snapshot != null && wr.task_owner_snapshot.sid == userSid) ||
                            (wr.task_owner_snapshot == null && wr.cf_bp_instance_approvers.Any(f => f.cf_user_snapshot != null && f.cf_user_snapshot.sid == userSid));
                        if (userUsesAnonymousTeam == false)
                        {
                            // Without any anonymous team, unowned tasks offered to a team approver
                            // are also visible.
                            tempFilter = tempFilter.Or(wr => (wr.task_owner_snapshot == null && wr.cf_bp_instance_approvers.Any(f => f.cf_user_snapshot == null && f.team != null)));
                        }

                        where = where.And(tempFilter);

                    }
                    where = where.And(wr => wr.team_id != null && teamIdList.Contains((int)wr.team_id));
                }
            }

            // Only step, business process, instance and initiator text decide whether the
            // text-filter block runs; the available-to, task-owner and team-name filters are
            // applied only when one of those four is also given.
            if (string.IsNullOrEmpty(filterByStepName) && string.IsNullOrEmpty(filterByBPName) && string.IsNullOrEmpty(filterByInstanceName) && string.IsNullOrEmpty(filterByInitiatorName))
            {
                return where;
            }
            else
            {
                // The seed is neutral for the chosen combiner: true under AND, false under OR, so
                // the first real filter decides the result.
                Expression<Func<cf_bp_worker_instnc_to_resume, bool>> filterWhere = f => true;
                if (FilterOr)
                {
                    filterWhere = f => false;
                }
                if (string.IsNullOrEmpty(filterByStepName) == false)
                {
                    filterByStepName = filterByStepName.ToLower();
                    // Lowercasing both sides makes this a case-insensitive substring match on the
                    // step name.
                    Expression<Func<cf_bp_worker_instnc_to_resume, bool>> wStep = (wr => wr.step_name.ToLower().Contains(filterByStepName));

                    if (FilterOr)
                    {
                        filterWhere = filterWhere.Or(wStep);
                    }
                    else
                    {
                        filterWhere = filterWhere.And(wStep);
                    }
                }

                if (string.IsNullOrEmpty(filterByBPName) == false)
                {
                    filterByBPName = filterByBPName.ToLower();

                    // A business process matches by exact, case-insensitive name and only if it is
                    // not deleted. The process ids of all its processes are fetched right away and
                    // matched against the main instance's process id through FastContains.
                    Expression<Func<cf_bp_worker_instnc_to_resume, bool>> wBPName = (QuaraZo.EntityModels.QueryObjects.Utility.FastContains<cf_bp_worker_instnc_to_resume, int>(new BusinessProcessRepository(appContext).All.Where(bp => bp.is_deleted == 0 && bp.name.ToLower() == filterByBPName).SelectMany(
                                                                                                                                                                                bp => bp.cf_bp_processes.Select(p => p.process_id)).ToList(), "cf_bp_worker_instances.cf_bp_main_instances.process_id"));
                    if (FilterOr)
                    {
                        filterWhere = filterWhere.Or(wBPName);
                    }
                    else
                    {
                        filterWhere = filterWhere.And(wBPName);
                    }

                }
                if (string.IsNullOrEmpty(filterByInstanceName) == false)
                {
                    filterByInstanceName = filterByInstanceName.ToLower();

                    Expression<Func<cf_bp_worker_instnc_to_resume, bool>> wInstanceName = null;
                    // Without a step filter, the title is matched directly in the query. With one,
                    // matching instance ids are fetched first and used as a Contains list, unless
                    // there are more than INSTANCE_QUERY_LIMIT, in which case the substring match
                    // is used instead.
                    if (string.IsNullOrEmpty(filterByStepName))
                    {
                        wInstanceName = (wr => wr.cf_bp_worker_instances.cf_bp_main_instances.title.ToLower().Contains(filterByInstanceName));
                    }
                    else
                    {
                        var instanceRepo = new MainInstanceRepository(appContext);

                        var instanceIdList = instanceRepo.All.Where((i) => i.title.ToLower().Contains(filterByInstanceName)).Select(i => i.bp_instance_id);

                        // Count() runs its own query; ToList below runs the query again to fetch
                        // the ids.
                        if (instanceIdList.Count() > INSTANCE_QUERY_LIMIT)
                        {
                            wInstanceName = (wr => wr.cf_bp_worker_instances.cf_bp_main_instances.title.ToLower().Contains(filterByInstanceName));
                        }
                        else
                        {
                            List<int> instanceIds = instanceIdList.ToList();
                            wInstanceName = (wr => instanceIds.Contains(wr.cf_bp_worker_instances.bp_instance_id));
                        }
                    }

                    if (FilterOr)
                    {
                        filterWhere = filterWhere.Or(wInstanceName);
                    }
                    else
                    {
                        filterWhere = filterWhere.And(wInstanceName);
                    }
                }

                if (string.IsNullOrEmpty(filterByInitiatorName) == false)
                {
                    filterByInitiatorName = filterByInitiatorName.ToLower();

                    // Resolves the search text to user snapshot ids; an empty result makes this
                    // condition match nothing.
                    List<int> initiatorIdList = userRepo.GetSnapshotListBySearchName(filterByInitiatorName);

                    Expression<Func<cf_bp_worker_instnc_to_resume, bool>> wInitiatorName = null;
                    // For example, 250 ids use the plain Contains form, while 50 ids use
                    // FastContains.
                    if (initiatorIdList.Count() > LARGE_OR_EXPRESSION_LIMIT)
                    {
                        wInitiatorName = (wr => initiatorIdList.Contains(wr.cf_bp_worker_instances.cf_bp_main_instances.user_snapshot_id));
                    } 
                    else
                    {
                        wInitiatorName = QuaraZo.EntityModels.QueryObjects.Utility.FastContains<cf_bp_worker_instnc_to_resume, int>(initiatorIdList, "cf_bp_worker_instances.cf_bp_main_instances.user_snapshot_id");
                    }

                    if (FilterOr)
                    {
                        filterWhere = filterWhere.Or(wInitiatorName);
                    }
                    else
                    {
                        filterWhere = filterWhere.And(wInitiatorName);
                    }
                }

                // we apply the filter on task owner only when we have one faster to filter on
                if (teamIdList != null && teamIdList.Count == 1 && string.IsNullOrEmpty(filterByTaskOwnerName) == false)
                {
                    // Task-owner text is applied only when exactly one team id was supplied;
                    // otherwise it is ignored.
                    filterByTaskOwnerName = filterByTaskOwnerName.ToLower();

                    List<int> taskOwnerIdList = userRepo.GetSnapshotListBySearchName(filterByTaskOwnerName);

                    // Matches owned tasks whose owner snapshot id is among the snapshots that
                    // match the search text.
                    Expression<Func<cf_bp_worker_instnc_to_resume, bool>> wTaskOwnerName = wr => wr.task_owner_snapshot != null && taskOwnerIdList.Contains((int)wr.owner_snapshot_id);

                    if (FilterOr)
                    {
                        filterWhere = filterWhere.Or(wTaskOwnerName);
                    }
                    else
                    {
                        filterWhere = filterWhere.And(wTaskOwnerName);
                    }
                }

                if (string.IsNullOrEmpty(filterByAvailableTo) == false)
                {
                    filterByAvailableTo = filterByAvailableTo.ToLower();

                    // Matches unowned tasks that list one of the matching user snapshots as a
                    // direct approver; team approvers do not count.
                    List<int> availableToIdList = userRepo.GetSnapshotListBySearchName(filterByAvailableTo);

                    Expression<Func<cf_bp_worker_instnc_to_resume, bool>> wAvailableTo = wr => wr.task_owner_snapshot == null &&
                                                                      wr.cf_bp_instance_approvers.Any(a => a.user_snapshot_id != null && availableToIdList.Contains((int)a.user_snapshot_id));
                    if (FilterOr)
                    {
                        filterWhere = filterWhere.Or(wAvailableTo);
                    }
                    else
                    {
                        filterWhere = filterWhere.And(wAvailableTo);
                    }
                }

                // we apply the filter on team only when we have one faster to filter on
                if (string.IsNullOrEmpty(filterByTeamName) == false && teamIdList == null)
                {
                    // Team-name text is used only when no team-id list was supplied, and only
                    // teams in the caller's tenant are matched, by case-insensitive substring.
                    filterByTeamName = filterByTeamName.ToLower();

                    var teamIdsFromNameFilter = teamRepo.GetTeamsByFilter(f => f.name.ToLower().Contains(filterByTeamName) && f.tenant_id == _WebApiContext.CurrentLogonUserStub.TenantId).Select(t => t.id);

                    Expression<Func<cf_bp_worker_instnc_to_resume, bool>> wAvailableTo = (wr => wr.team_id != null && teamIdsFromNameFilter.Contains((int)wr.team_id));

                    if (FilterOr)
                    {
                        filterWhere = filterWhere.Or(wAvailableTo);
                    }
                    else
                    {
                        filterWhere = filterWhere.And(wAvailableTo);
                    }
                }
                // The text filters narrow the base filter; FilterOr affects only how the text
                // filters combine with one another.
                return where.And(filterWhere);
            }
        }

        /// <summary>
        /// Loads approver teams and main instances along with the rows, then delegates paging and
        /// sorting to the query object. The secondary sort uses thenby only when sortby is given;
        /// with an empty sortby both sorts fall to the default. For example, sortby "" with thenby
        /// "priority_asc" sorts by update date descending twice.
        /// </summary>
        private IEnumerable<cf_bp_worker_instnc_to_resume> GetViewListQuery(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where, IEntityContext appContext, int recordQueriedCount, int recordSkippedCount, string sortby, string thenby, string lastQueryTime, LfFormsUser currentLogonUser)
        {
            List<string> includedPath = new List<string>() { "cf_bp_instance_approvers.team", "cf_bp_worker_instances.cf_bp_main_instances" };

            // dynamic is used because each sort parameter is generic over its own key type, and
            // SortKey and SortDirection are read at runtime.
            dynamic sortingInfo = GetSortingMode(sortby, currentLogonUser);
            dynamic thenbySortingInfo = GetSortingMode(string.IsNullOrEmpty(sortby) ? sortby : thenby, currentLogonUser);

            

            IEnumerable<cf_bp_worker_instnc_to_resume> returnList = _WorkerResumeQueryObject.DoViewQuery(where, sortingInfo.SortKey, sortingInfo.SortDirection, thenbySortingInfo.SortKey, thenbySortingInfo.SortDirection, recordQueriedCount, recordSkippedCount, includedPath, appContext);

            return returnList;
        }

        // temp fix for sorting by task owner
        private Expression<Func<cf_bp_worker_instnc_to_resume, string>> TaskOwnerCurrentUserFirstEspeciallyIfSameUsernameThenSystemUsers(LfFormsUser currentLogonUser)
        {
            // Builds a sortable string: an unowned task gets "!", the current user with a matching
            // display name gets three spaces plus the name, the current user with another display
            // name gets two spaces, "!" and the name, and any other owner gets a space, "!!" and
            // the name. In ordinal order a space sorts before "!", so ascending order lists the
            // current user first and unowned tasks last.
            return (wr => wr.task_owner_snapshot == null ? "!" :
                                " " + (wr.task_owner_snapshot.user_id == currentLogonUser.UserId ? " " + (wr.task_owner_snapshot.displayname == currentLogonUser.DisplayName ? " " : "!") : "!!") +
                                (string.IsNullOrEmpty(wr.task_owner_snapshot.displayname) ? wr.task_owner_snapshot.username : wr.task_owner_snapshot.displayname));
        }
        // temp fix for sorting by initiator
        private Expression<Func<cf_bp_worker_instnc_to_resume, string>> InitiatorCurrentUserFirstEspeciallyIfSameUsernameThenSystemUsers(LfFormsUser currentLogonUser)
        {
            // Same prefix scheme for the initiator, with "!" when there is no snapshot. When the
            // display name is empty, the username is used, or nothing if that is empty too.
            // Otherwise known built-in user ids map to resource strings, three of them with "!1",
            // "!2" and "!3" prefixes so they group together, and any other user gets a space plus
            // the display name.
            return (wr => wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot != null ?
                                " " + (wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == currentLogonUser.UserId ? " " + (wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname == currentLogonUser.DisplayName ? " " : "!") : "!!") +
                                (string.IsNullOrEmpty(wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname) ? (string.IsNullOrEmpty(wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username) ? "" : " " + wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username) :
                                wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.ANONYMOUS ? "!1" + FormsResource.Properties.Resources.STR_ANONYMOUS :
                                wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.SCHEDULED ? "!2" + FormsResource.Properties.Resources.STR_SCHEDULED :
                                wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.WORKFLOW ? "!3" + FormsResource.Properties.Resources.STR_LF_WORKFLOW_DISPLAY_NAME :
                                wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.EVERYONE ? FormsResource.Properties.Resources.STR_EVERYONE :
                                wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.user_id == BuiltInUsers.SYSTEM ? FormsResource.Properties.Resources.STR_SYSTEM :
                                " " + wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname) :
                                "!");

        }

        /// <summary>
        /// Maps a sort key string to a sort parameter; null, empty or unknown keys, including
        /// descending task-owner or team keys that have no case here, fall to the default of update
        /// date descending.
        /// </summary>
        private IQuerySortParameter GetSortingMode(string sortingStr, LfFormsUser currentLogonUser)
        {
            switch (sortingStr)
            {
                case "date_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?> { SortKey    = wr => wr.cf_bp_worker_instances.update_date, SortDirection = SortDirection.DESCENDING };
                case "date_asc":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?> { SortKey = wr => wr.cf_bp_worker_instances.update_date, SortDirection = SortDirection.ASCENDING };
                case "stepname_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.step_name, SortDirection = SortDirection.DESCENDING };
                case "stepname_asc":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.step_name, SortDirection = SortDirection.ASCENDING };
                case "priority_asc":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, byte> { SortKey = wr => wr.current_priority, SortDirection = SortDirection.ASCENDING };
                case "priority_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, byte> { SortKey = wr => wr.current_priority, SortDirection = SortDirection.DESCENDING };
                case "process_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.bp_name, SortDirection = SortDirection.DESCENDING };
                case "process_asc":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.bp_name, SortDirection = SortDirection.ASCENDING };
                case "duedate_des":
                    // Rows with no due date use DateTime.MaxValue, so they come last in ascending
                    // order and first in descending order.
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?> { SortKey = wr => wr.due_date ?? DateTime.MaxValue, SortDirection = SortDirection.DESCENDING };
                case "duedate_asc":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?> { SortKey = wr => wr.due_date ?? DateTime.MaxValue, SortDirection = SortDirection.ASCENDING };
                case "initiator_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname, SortDirection = SortDirection.DESCENDING };
                case "initiator_asc":
                    // The prefix puts instances started by the current user, matched by SID, ahead
                    // of the others.
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => (wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.sid == currentLogonUser.SID ? " " : "!") + wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname ?? wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username, SortDirection = SortDirection.ASCENDING };
                case "taskowner_asc":
                    // temp fix for sorting by task owner
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = TaskOwnerCurrentUserFirstEspeciallyIfSameUsernameThenSystemUsers(currentLogonUser), SortDirection = SortDirection.ASCENDING };
                case "startedby_des":
                    // temp fix for sorting by initiator
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = InitiatorCurrentUserFirstEspeciallyIfSameUsernameThenSystemUsers(currentLogonUser), SortDirection = SortDirection.DESCENDING };
                case "startedby_asc":
                    // temp fix for sorting by initiator
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = InitiatorCurrentUserFirstEspeciallyIfSameUsernameThenSystemUsers(currentLogonUser), SortDirection = SortDirection.ASCENDING };
                case "team_asc":
                    // Rows with a team get a space plus the team name and rows without one get
                    // "!", so teamed rows come first and are ordered by name.
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.team != null ? " " + wr.team.name : "!", SortDirection = SortDirection.ASCENDING };
                default:
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?> { SortKey = wr => wr.cf_bp_worker_instances.update_date, SortDirection = SortDirection.DESCENDING };
            }
        }
    }
    #endregion Private Utility Methods
}
