/*
 * Answers worker-resume queries for the web API by loading cf_bp_worker_instnc_to_resume entities
 * and turning them into WorkerResumeDC contracts. The query-parameters object set in a constructor
 * is the shared state. It supplies the approval list, the status filter, the field selection, and
 * whether nested instance and worker-instance contracts are built. Each public Get first swaps
 * "self" in the approval list for the caller's SID, then keeps only entities whose approvers match
 * and converts each one through ConvertToDataContract. The paged Get builds a filter expression in
 * GetFilterCriteria, picks primary and secondary sort keys in GetSortingMode, and hands both to
 * the query object through GetViewListQuery.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Linq.Dynamic;
using System.IO.Compression;

using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;

using E_Forms.WebApi.Version1.DataContract;
using QuaraZo.EntityModels.QueryObjects;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;

using Simpl.CustomAttribute.Serialization.Model;
using Newtonsoft.Json;
using FormsObject = QuaraZo.CommonUtils.DataObjects.CfForm;
using E_Forms.Infrastructure.Security;
using E_Forms.EncryptedForms;

namespace E_Forms.WebApi.Version1.QueryServices {
    /// <summary>
    /// Provides worker resume services based on the incoming query parameters.
    /// </summary>
    public class WorkerResumeServices : IApiQueryServices {
        #region internal properties
        /// <summary>
        /// Runs the filtered, sorted and paged view query; each constructor creates it, so
        /// GetViewListQuery can use it without a null check.
        /// </summary>
        QuaraZo.EntityModels.QueryObjects.WorkerResumeQueryObject _WorkerResumeQueryObject;
        /// <summary>
        /// Preloading option passed unchanged into every DoViewQuery call in GetViewListQuery.
        /// </summary>
        private QuaraZo.EntityModels.QueryObjects.InstancePreLoadingComponents _WorkerResumePreLoadingMode;
        private IWorkerInstanceToResumeRepository _WorkerInstanceToResumeRepository;
        /// <summary>
        /// Gets or sets the latest query parameters.
        /// </summary>
        private QueryParameters.IWorkerResumeQueryParameters _WorkerResumeQueryParameters;

        private IFieldsSelector _fieldSelector;
        /// <summary>
        /// Falls back to the query parameters, which also serve as the field selector, and caches
        /// them on first read. It stays null while no parameters are set, so ConvertToDataContract
        /// depends on a constructor having supplied them.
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
        #endregion

        #region constructors
        /// <summary>
        /// Keeps the supplied parameters as they are; every later call reads the approval list,
        /// filters and field lists from them.
        /// </summary>
        public WorkerResumeServices(QueryParameters.IWorkerResumeQueryParameters param)
        {
            _WorkerResumeQueryObject = new QuaraZo.EntityModels.QueryObjects.WorkerResumeQueryObject();
            _WorkerResumeQueryParameters = param;
            IntializeSubServices();
        }

        /// <summary>
        /// Builds the parameters object from raw request strings; instanceStatus and workerStatus
        /// default to empty strings when the caller omits them.
        /// </summary>
        public WorkerResumeServices(string workerResumeMode, string workerResume_fields,
            string filterByAssignedUsers, string workerMode, string worker_fields,
            string instanceMode, string instance_fields, string instanceStatus = "", string workerStatus = "")
        {
            _WorkerResumeQueryObject = new QuaraZo.EntityModels.QueryObjects.WorkerResumeQueryObject();
            _WorkerResumeQueryParameters = new QueryParameters.WorkerResumeQueryParameters(workerResumeMode, 
                workerResume_fields, filterByAssignedUsers, workerMode, worker_fields, instanceMode, instance_fields, instanceStatus, workerStatus);
            IntializeSubServices();
        }
        #endregion

        #region protected methods
        protected void InitializePreLoadingMode()
        {
        }

        protected void IntializeSubServices()
        {
        }
        #endregion
        #region service interface methods

        /// <summary>
        /// Loads one resume by id and returns its contract only when the caller's approval list
        /// allows it.
        /// </summary>
        public DataContract.WorkerResumeDC Get(IWebApiContext webApiContext, string workerResumeId)
        {
            var appContext = webApiContext.AppContext;
            UpdateApprovalList(webApiContext);

            // A repository is created per call over the request's entity context, so nothing is
            // kept between requests.
            var workerInstanceToResumeRepository = new Forms.Persistence.EntityFramework.Repositories.WorkerInstanceToResumeRepository(appContext);
            cf_bp_worker_instnc_to_resume workerInstanceToResume = workerInstanceToResumeRepository.Find(workerResumeId);
            // Allowed when no approvers were requested, or when one of the entity's approvers has
            // the SID in the first approval-list slot. For example, a request for "self" becomes
            // [callerSid] after UpdateApprovalList, so only resumes the caller approves pass. Only
            // the first entry is compared in this overload.
            bool isApprovalAllowed = (_WorkerResumeQueryParameters.ApprovalList.Length == 0 ||
                                      workerInstanceToResume.cf_bp_instance_approvers.Any(r => r.cf_user_snapshot.sid ==
                                                                               _WorkerResumeQueryParameters.ApprovalList[0]));
            if (isApprovalAllowed)
            {
                return ConvertToDataContract(webApiContext, workerInstanceToResume);
            }

            // Returns a contract with default fields instead of throwing when the approval check
            // fails.
            return new WorkerResumeDC ();
        }

        /// <summary>
        /// Converts the resume records attached to one worker instance, with approver filtering
        /// done in memory over its navigation collection.
        /// </summary>
        public DataContract.WorkerResumeDCList Get(IWebApiContext webApiContext, 
            cf_bp_worker_instances wi)
        {
            var appContext = webApiContext.AppContext;
            UpdateApprovalList(webApiContext);
            WorkerResumeDCList workerResumeDCList = new WorkerResumeDCList();
            // A record is kept when the approval list is empty or any listed SID appears among its
            // approvers. For example, with list [A, B] and approvers {B} it is kept; with
            // approvers {C} it is dropped.
            foreach (var workerInstanceToResume in wi.cf_bp_worker_instnc_to_resume.Where(r =>
                                                                                              _WorkerResumeQueryParameters.ApprovalList.Length == 0 ||
                                                                                              (_WorkerResumeQueryParameters.ApprovalList.Any(a => r.cf_bp_instance_approvers.Select(app => app.cf_user_snapshot.sid).Contains(a)))))
            {
                workerResumeDCList.Add(ConvertToDataContract(webApiContext,
                    workerInstanceToResume));
            }
            return workerResumeDCList;
        }

        /// <summary>
        /// Gets a list of model objects filtered by the parameters in _WorkerResumeQueryParameters.
        /// </summary>
        /// <returns></returns>
        public DataContract.WorkerResumeDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, string sort, string thenby, string filterByStepName, string filterByBPName,
            string filterByInstanceName, string filterByInitiatorName, string lastQueryTime, bool FilterOr)
        {
            // UpdateApprovalList must run before GetFilterCriteria, because the filter expression
            // reads ApprovalList and would otherwise compare against the literal "self".
            var appContext= webApiContext.AppContext;
            UpdateApprovalList(webApiContext);
            var where = GetFilterCriteria(appContext, filterByStepName, filterByBPName, filterByInstanceName, filterByInitiatorName, lastQueryTime, FilterOr);
            WorkerResumeDCListResponse WorkerResumeDCListResponse = new WorkerResumeDCListResponse();
            WorkerResumeDCListResponse.WorkerResumeDCList = new WorkerResumeDCList();

            // Sorting, skip and take are applied by the query object, so the count arguments page
            // the already filtered and ordered set.
            var workerInstancesQuery = GetViewListQuery(where, appContext,
                recordQueriedCount, recordSkippedCount, sort, thenby, lastQueryTime, webApiContext.CurrentLogonUserStub);

            // ToList runs the query once before conversion, so ConvertToDataContract walks
            // navigation properties on a fixed list of entities.
            foreach (var workerInstanceDC in workerInstancesQuery.ToList())
            {
                WorkerResumeDCListResponse.WorkerResumeDCList.Add(ConvertToDataContract(webApiContext,
                    workerInstanceDC));
            }
            return WorkerResumeDCListResponse;

        }
        #endregion

        #region internal methods
        /// <summary>
        /// Replaces "self" in the approval list with the sid of the currently logged on user.
        /// </summary>
        private void UpdateApprovalList(IWebApiContext webApiContext)
        {
            // Without a logged-on user, "self" cannot be resolved, so the request fails here
            // before any query is built.
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;
            if (currentLogonUser == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }

            // Every later approval check reads ApprovalList after this call, so the "self" entries
            // it replaces never reach them.
            QuaraZo.CommonUtils.LFHelper.ReplaceInArray(_WorkerResumeQueryParameters.ApprovalList, "self", currentLogonUser.SID);
        }
        #endregion

        /// <summary>
        /// Converts an instance of a cf_bp_worker_instnc_to_resume entity object to a Data Contract format.
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="cf_itr"></param>
        /// <returns></returns>
        protected virtual WorkerResumeDC ConvertToDataContract(IWebApiContext webApiContext,
            cf_bp_worker_instnc_to_resume cf_itr)
        {
            // ResumeId and StepName receive "__NA" when they are not selected, while other
            // unselected fields keep their defaults.
            WorkerResumeDC workerResume = new WorkerResumeDC();
            workerResume.ResumeId = _FieldSelector.IsSelected(() => workerResume.ResumeId) ? cf_itr.resume_id : "__NA";
            if (_FieldSelector.IsSelected(() => workerResume.WorkerInstanceId))
            {
                workerResume.WorkerInstanceId = cf_itr.worker_instance_id;
            }
            if (_FieldSelector.IsSelected(() => workerResume.WorkerInstanceId))
            {
                workerResume.WorkerInstanceId = cf_itr.worker_instance_id;
            }
            if (_FieldSelector.IsSelected(() => workerResume.StepId))
            {
                workerResume.StepId = cf_itr.step_id;
            }
            workerResume.StepName = _FieldSelector.IsSelected(() => workerResume.StepName) ? cf_itr.step_name : "__NA";
            if (_FieldSelector.IsSelected(()=> workerResume.FormId))
            {
                workerResume.FormId = cf_itr.form_id;
            }
            if (_FieldSelector.IsSelected(() => workerResume.ResumeCount))
            {
                workerResume.ResumeCount = cf_itr.resume_count;
            }
            if (_FieldSelector.IsSelected(() => workerResume.Status))
            {
                workerResume.Status = (int)cf_itr.status;
            }
            if (_FieldSelector.IsSelected(() => workerResume.LastSubmissionId))
            {
                workerResume.LastSubmissionId = cf_itr.last_submission_id;
            }

            // The approver list is built only when selected; each approver's user snapshot is
            // copied into a UserDC through GetAllDataFromDb.
            if (_FieldSelector.IsSelected(() => workerResume.Approvers))
            {
                workerResume.Approvers = new UserDCList();
                foreach (var instanceApproval in cf_itr.cf_bp_instance_approvers)
                {
                    UserDC userDC = new UserDC();
                    userDC.GetAllDataFromDb(instanceApproval.cf_user_snapshot);
                    workerResume.Approvers.Add(userDC);
                }
            }

            // When instance listing is ALL, a nested instance contract is built by an
            // InstanceServices configured with the comma-joined instance field list and the
            // instance status filter.
            if (_WorkerResumeQueryParameters.InstanceListingMode == InstanceListingMode.ALL)
            {
                InstanceServices instanceService = new InstanceServices(
                    String.Join(",", _WorkerResumeQueryParameters.InstanceFields)
                    , _WorkerResumeQueryParameters.InstanceStatus);

                workerResume.instance = instanceService.ConvertToDataContract(cf_itr.cf_bp_worker_instances.cf_bp_main_instances, 
                    webApiContext.CurrentLogonUserStub, webApiContext.AppContext,
                    webApiContext.UrlHelper, false);

            }
            // When worker-instance listing is ALL, a nested worker-instance contract is built with
            // the comma-joined worker-instance field list.
            if (_WorkerResumeQueryParameters.WorkerInstanceListingMode == WorkerInstanceListingMode.ALL)
            {
                WorkerInstanceServices workerInstanceService = new WorkerInstanceServices(
                    String.Join(",", _WorkerResumeQueryParameters.WorkerInstanceFields)
                    );

                workerResume.workerInstance = workerInstanceService.ConvertToDataContract(webApiContext,
                    cf_itr.cf_bp_worker_instances);
            }
            return workerResume;
        }

        /// <summary>
        /// Builds a where-expression by ANDing fixed conditions and then one block of optional
        /// text-search conditions. The result is passed to the query object rather than compiled
        /// here.
        /// </summary>
        protected Expression<Func<cf_bp_worker_instnc_to_resume, bool>> GetFilterCriteria(IEntityContext appContext, string filterByStepName, 
            string filterByBPName, string filterByInstanceName, string filterByInitiatorName, string lastQueryTime, bool FilterOr)
        {

            // Create the where query that should always be true.
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where = _ => true;

            // Only rows whose worker instance was updated strictly before lastQueryTime pass. A
            // string that DateTime.TryParse rejects adds no time condition instead of failing the
            // request.
            if (!String.IsNullOrEmpty(lastQueryTime))
            {
                DateTime lastQueryDateTime;
                if (DateTime.TryParse(lastQueryTime, out lastQueryDateTime))
                {
                    where = Utility.And(where, wr => wr.cf_bp_worker_instances.update_date < lastQueryDateTime);
                }
            }

            #region filter by approval list
            // Keeps rows where any approval-list SID is among the row's approver SIDs; an empty
            // list adds no condition.
            if (_WorkerResumeQueryParameters.ApprovalList.Length > 0)
            {
                where = Utility.And(where, wr => _WorkerResumeQueryParameters.ApprovalList.Any(
                    a => wr.cf_bp_instance_approvers.Select(app => app.cf_user_snapshot.sid).Contains(a)));
            }
            #endregion
            #region filter by worker resume status list
            // Keeps rows whose numeric status, cast to WorkerInstanceToResumeStatus, is in the
            // requested status list; an empty list adds no condition.
            if (_WorkerResumeQueryParameters.WorkerResumeStatus.Length > 0)
            {
                where = Utility.And(where, wr => _WorkerResumeQueryParameters.WorkerResumeStatus.Contains((WorkerInstanceToResumeStatus)wr.status));
            }
            #endregion

            where = Utility.And(where, wr => wr.cf_bp_worker_instances.cf_bp_steps.is_deleted != 1);

            // The step-not-deleted condition has already been added above. With no text filters,
            // the fixed conditions are the whole filter.
            if (String.IsNullOrEmpty(filterByStepName) && String.IsNullOrEmpty(filterByBPName) && 
                String.IsNullOrEmpty(filterByInstanceName) && String.IsNullOrEmpty(filterByInitiatorName))
            {
                return where;
            }
            // The seed is the identity for the chosen operator: true for AND, false for OR. For
            // example, with FilterOr and filters step "rev" and process "hire", the block becomes
            // false OR step contains "rev" OR process contains "hire". A true seed under OR would
            // match every row.
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> whereFilterBy = f => true;
            if (FilterOr)
            {
                whereFilterBy = f => false;
            }

            if (!string.IsNullOrEmpty(filterByStepName))
            {
                // Both sides are lowered, so matching is a case-insensitive substring test; "rev"
                // matches a step named "Review".
                Expression<Func<cf_bp_worker_instnc_to_resume, bool>> searchExpression = wr => wr.step_name.ToLower().Contains(filterByStepName.ToLower());
                if (FilterOr)
                {
                    whereFilterBy = Utility.Or(whereFilterBy, searchExpression);
                }
                else
                {
                    whereFilterBy = Utility.And(whereFilterBy, searchExpression);
                }
            }

            if (!string.IsNullOrEmpty(filterByBPName))
            {
                // The business-process name is reached from the resume through its worker
                // instance, main instance and process.
                Expression<Func<cf_bp_worker_instnc_to_resume, bool>> searchExpression = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.cf_business_processes.name.ToLower().Contains(filterByBPName.ToLower());

                if (FilterOr)
                {
                    whereFilterBy = Utility.Or(whereFilterBy, searchExpression);
                }
                else
                {
                    whereFilterBy = Utility.And(whereFilterBy, searchExpression);
                }
            }

            if (!string.IsNullOrEmpty(filterByInstanceName))
            {
                // Matches against the title of the main instance that owns the worker instance.
                Expression<Func<cf_bp_worker_instnc_to_resume, bool>> searchExpression = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.title.ToLower().Contains(filterByInstanceName.ToLower());

                if (FilterOr)
                {
                    whereFilterBy = Utility.Or(whereFilterBy, searchExpression);
                }
                else
                {
                    whereFilterBy = Utility.And(whereFilterBy, searchExpression);
                }
            }

            if (!string.IsNullOrEmpty(filterByInitiatorName))
            {
                // The initiator filter matches when either the display name or the username
                // contains the text, so one search term covers both.
                Expression<Func<cf_bp_worker_instnc_to_resume, bool>> searchExpression = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname.ToLower().Contains(filterByInitiatorName.ToLower()) || wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username.ToLower().Contains(filterByInitiatorName.ToLower());
                if (FilterOr)
                {
                    whereFilterBy = Utility.Or(whereFilterBy, searchExpression);
                }
                else
                {
                    whereFilterBy = Utility.And(whereFilterBy, searchExpression);
                }
            }

            where = Utility.And(where, whereFilterBy);
            // The text-search block is ANDed onto the fixed conditions, so FilterOr only changes
            // how the search terms combine with each other.
            return where;
        }

        /// <summary>
        /// Picks typed sort parameters and calls the matching generic DoViewQuery overload with the
        /// filter, paging values and preloading option.
        /// </summary>
        private IEnumerable<cf_bp_worker_instnc_to_resume> GetViewListQuery(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where,
            IEntityContext appContext, int recordQueriedCount, int recordSkippedCount,
            string sortby, string thenby, string lastQueryTime, LfFormsUser currentLogonUser)
        {
            IEnumerable<cf_bp_worker_instnc_to_resume> workerInstancesQuery = null;

            var sortingmodehigh = GetSortingMode(sortby, currentLogonUser);
            // The secondary key is thenby only when sortby is given. An empty or null sortby is
            // passed on, falls to the default, and both keys become date descending. For example,
            // sortby "priority_asc" with thenby "stepName_des" sorts by priority ascending, then
            // step name descending.
            var sortingmodelow = GetSortingMode(String.IsNullOrEmpty(sortby) ? sortby : thenby, currentLogonUser);

            // DoViewQuery is typed by both key types, so each untyped sort parameter is cast to
            // its concrete generic form in a three-by-three dispatch. GetSortingMode only yields
            // string, byte or DateTime? keys, so each final else branch receives DateTime?.
            if (sortingmodehigh.SortKeyType == typeof(string))
            {
                var sorth = (QuerySortParameter<cf_bp_worker_instnc_to_resume, string>)sortingmodehigh;

                if (sortingmodelow.SortKeyType == typeof(string))
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, string>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
                else if (sortingmodelow.SortKeyType == typeof(byte))
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, Byte>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
                else
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
            }
            else if (sortingmodehigh.SortKeyType == typeof(byte))
            {
                var sorth = (QuerySortParameter<cf_bp_worker_instnc_to_resume, Byte>)sortingmodehigh;

                if (sortingmodelow.SortKeyType == typeof(string))
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, string>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
                else if (sortingmodelow.SortKeyType == typeof(byte))
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, Byte>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
                else
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
            }
            else
            {
                var sorth = (QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?>)sortingmodehigh;

                if (sortingmodelow.SortKeyType == typeof(string))
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, string>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
                else if (sortingmodelow.SortKeyType == typeof(byte))
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, Byte>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
                else
                {
                    var sortl = (QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?>)sortingmodelow;
                    workerInstancesQuery = _WorkerResumeQueryObject.DoViewQuery(where, sorth.SortKey, sorth.SortDirection, sortl.SortKey, sortl.SortDirection, 
                        recordQueriedCount, recordSkippedCount, _WorkerResumePreLoadingMode, appContext);
                }
            }

            return workerInstancesQuery;
        }

        /// <summary>
        /// Maps a sort token to a key selector and direction; any unknown, empty or null token
        /// falls to the default of update date descending.
        /// </summary>
        private IQuerySortParameter GetSortingMode(string sortingStr, LfFormsUser currentLogonUser)
        {
            switch (sortingStr)
            {
                case "date_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?> { SortKey = wr => wr.cf_bp_worker_instances.update_date, SortDirection = SortDirection.Descending };
                case "date_asc":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?> { SortKey = wr => wr.cf_bp_worker_instances.update_date, SortDirection = SortDirection.Ascending };
                case "stepName_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.step_name, SortDirection = SortDirection.Descending };
                case "stepName_asc":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.step_name, SortDirection = SortDirection.Ascending };
                case "priority_asc":
                    // Priority sorts use the worker instance's current_priority, which is a byte
                    // key and selects the byte branches in GetViewListQuery.
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, byte> { SortKey = wr => wr.cf_bp_worker_instances.current_priority, SortDirection = SortDirection.Ascending };
                case "priority_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, byte> { SortKey = wr => wr.cf_bp_worker_instances.current_priority, SortDirection = SortDirection.Descending };
                case "process_des":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr=>wr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.cf_business_processes.name, SortDirection = SortDirection.Descending };
                case "process_asc":
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.cf_business_processes.name, SortDirection = SortDirection.Ascending };
                case "initiator_des":
                    // Descending initiator order uses the display name alone, without the
                    // current-user prefix or the username fallback used for ascending order.
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { SortKey = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname, SortDirection = SortDirection.Descending };
                case "initiator_asc":
                    // Each key is prefixed with " " for instances started by the current user and
                    // "!" for all others. Since a space comes before "!" in ordinary character
                    // order, the caller's own instances sort first. The rest of the key is the
                    // display name, or the username when there is no display name.
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, string> { 
                        SortKey = (wr => (wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.sid == currentLogonUser.SID ? " " : "!") + (wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname != null
                         ? wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.displayname
                         : wr.cf_bp_worker_instances.cf_bp_main_instances.cf_user_snapshot.username)), SortDirection = SortDirection.Ascending };
                default:
                    // Unknown tokens fall back to newest-updated first, the same order as
                    // "date_des".
                    return new QuerySortParameter<cf_bp_worker_instnc_to_resume, DateTime?> { SortKey = wr => wr.cf_bp_worker_instances.update_date, SortDirection = SortDirection.Descending };
            }
        }
    }

}
