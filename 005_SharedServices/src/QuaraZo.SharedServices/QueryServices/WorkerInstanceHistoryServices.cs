/*
 * Converts a worker instance's history rows into web API data contracts, filtered by status and
 * limited to the fields the query parameters select. A constructor stores or builds the query
 * parameters and then creates step and submission sub-services from its nested parameters. Get
 * walks the instance's history rows, converts each one through ConvertToDataContract, and keeps
 * the rows whose status matches a flag set in the listing mode. The conversion copies the selected
 * columns, shifts dates from UTC into the logon user's time zone, and calls the sub-services for
 * nested step and submission data.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http.Routing;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WorkerInstanceHistoryServices : IApiQueryServices
    {


        #region initialize
        private InstanceQueryObject _InstanceQueryObject;
        private InstancePreLoadingComponents _InstancePreLoadingMode;
        private QueryParameters.IWorkerInstanceHistoryQueryParameters _InstanceQueryParameters;
        private StepServices _StepServices;
        private SubmissionServices _SubmissionServices;

        IFieldsSelector _fieldSelector;
        /// <summary>
        /// Returns the query parameters themselves as the field selector. It stays null while no
        /// parameters are set, and once assigned it is cached.
        /// </summary>
        protected IFieldsSelector _FieldSelector {
            get {
                if (_fieldSelector == null && _InstanceQueryParameters != null) {
                    _fieldSelector = _InstanceQueryParameters;
                }
                return _fieldSelector;
            }
        }

        #endregion initialize

        #region Constructor
        /// <summary>
        /// If param is null, IntializeSubServices creates no sub-services, and a later Get would
        /// fail on null.
        /// </summary>
        public WorkerInstanceHistoryServices(IWorkerInstanceHistoryQueryParameters param) {
            _InstanceQueryParameters = param;
            this.IntializeSubServices();
        }

        public WorkerInstanceHistoryServices(string workerMode, string worker_fields, string stepMode, string step_fields, string submissionMode, string submission_fields, string submissionfilterBy, string submissionfilterValue) {
            _InstanceQueryObject = new InstanceQueryObject();
            _InstanceQueryParameters = new WorkerInstanceHistoryQueryParameters(workerMode, worker_fields, stepMode, step_fields, submissionMode, submission_fields);
            this.IntializeSubServices();
        }

        protected void InitializePreLoadingMode() {

        }

        /// <summary>
        /// Must run after _InstanceQueryParameters is assigned, because each sub-service receives
        /// its matching nested parameters.
        /// </summary>
        protected void IntializeSubServices() {
            if (_InstanceQueryParameters != null) {
                _StepServices = new StepServices(_InstanceQueryParameters.StepQueryParameters);
                _SubmissionServices = new SubmissionServices(_InstanceQueryParameters.SubmissionQueryParameters);
            }
        }
        #endregion  Constructor

        #region data retrieval 

        public WorkerInstanceHistoryDCList Get(IWebApiContext webApiContext, cf_bp_worker_instances wi) {
            IEntityContext ctx = webApiContext.AppContext;
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;

            // The user is needed later, because ConvertToDataContract reads this user's time zone
            // for every row.
            if (currentLogonUser == null) {
                throw new ArgumentNullException("currentLogonUser");
            }

            // The mode is a flag set, so several statuses can be requested at once.
            WorkerInstanceHistoryListingMode _WorkerHistoryMode = this._InstanceQueryParameters.WorkerInstanceHistoryListingMode;

            WorkerInstanceHistoryDCList _List = new WorkerInstanceHistoryDCList();
            WorkerInstanceHistoryDC _WorkerInstanceHistoryDC;

            // Every row is converted, including its step and submission sub-service calls, before
            // the status filter decides whether to keep it.
            foreach (var ro in wi.cf_bp_worker_instance_history.ToList<cf_bp_worker_instance_history>()) {
                _WorkerInstanceHistoryDC = this.ConvertToDataContract(webApiContext, ro);

                // Statuses are compared exactly and case-sensitively. Example: with RUNNING and
                // COMPLETE set, rows with status "waiting" or "complete" are kept and a
                // "suspended" row is dropped.
                if ((_WorkerHistoryMode.HasFlag(WorkerInstanceHistoryListingMode.RUNNING) && (ro.status == "running" || ro.status == "waiting"))
                    || (_WorkerHistoryMode.HasFlag(WorkerInstanceHistoryListingMode.COMPLETE) && (ro.status == "complete"))
                    || (_WorkerHistoryMode.HasFlag(WorkerInstanceHistoryListingMode.SUSPENDED) && (ro.status == "suspended"))
                    || (_WorkerHistoryMode.HasFlag(WorkerInstanceHistoryListingMode.TERMINATED) && (ro.status == "terminate"))
                    || (_WorkerHistoryMode.HasFlag(WorkerInstanceHistoryListingMode.INTERRUPTED) && (ro.status == "interrupte"))) {
                    _List.Add(_WorkerInstanceHistoryDC);
                }
            }

            return _List;
        }

        protected virtual WorkerInstanceHistoryDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_worker_instance_history cf_wih) {
            // One time-zone id is read per row and used for both dates below.
            string _TimeZoneId = webApiContext.CurrentLogonUserStub.GetTimeZone().Id;

            WorkerInstanceHistoryDC workerInstanceHistory = new WorkerInstanceHistoryDC();

            // Unselected numeric fields keep their default value, 0 for int and null for int?,
            // rather than a marker.
            if (_FieldSelector.IsSelected<int>(() => workerInstanceHistory.HistoryId)) {
                workerInstanceHistory.HistoryId = cf_wih.history_id;
            }

            if (_FieldSelector.IsSelected<int>(() => workerInstanceHistory.InstanceId)) {
                workerInstanceHistory.InstanceId = cf_wih.instance_id;
            }

            if (_FieldSelector.IsSelected<int?>(() => workerInstanceHistory.ProcessId)) {
                workerInstanceHistory.ProcessId = cf_wih.process_id;
            }

            if (_FieldSelector.IsSelected<int?>(() => workerInstanceHistory.StepId)) {
                workerInstanceHistory.StepId = cf_wih.step_id;
            }

            if (_FieldSelector.IsSelected<DateTime?>(() => workerInstanceHistory.StartDate)) {
                if (cf_wih.start_date != null) {
                    // SpecifyKind only labels the stored value as UTC without shifting it; the
                    // conversion then applies the user's offset. Example: 12:00 stored for a user
                    // at UTC+2 becomes 14:00.
                    DateTime _StartDateUTC = DateTime.SpecifyKind(cf_wih.start_date.Value, DateTimeKind.Utc);
                    workerInstanceHistory.StartDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(_StartDateUTC, "UTC", _TimeZoneId);
                } else {
                    // A null date stays null; no conversion is attempted.
                    workerInstanceHistory.StartDate = cf_wih.start_date;
                }
            }

            if (_FieldSelector.IsSelected<DateTime?>(() => workerInstanceHistory.Finishdate)) {
                if (cf_wih.finish_date != null) {
                    DateTime _FinishDateUTC = DateTime.SpecifyKind(cf_wih.finish_date.Value, DateTimeKind.Utc);
                    workerInstanceHistory.Finishdate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(_FinishDateUTC, "UTC", _TimeZoneId);
                } else {
                    workerInstanceHistory.Finishdate = cf_wih.finish_date;
                }
            }

            // Unselected string fields get the literal "__NA" instead of null, unlike the numeric
            // and date fields.
            workerInstanceHistory.Status = _FieldSelector.IsSelected<string>(() => workerInstanceHistory.Status) ? cf_wih.status : "__NA";

            if (_FieldSelector.IsSelected<int?>(() => workerInstanceHistory.SubmissionId)) {
                workerInstanceHistory.SubmissionId = cf_wih.submission_id;
            }

            workerInstanceHistory.ExternalOp = _FieldSelector.IsSelected<string>(() => workerInstanceHistory.ExternalOp) ? cf_wih.external_op : "__NA";
            workerInstanceHistory.ExternalOpData1 = _FieldSelector.IsSelected<string>(() => workerInstanceHistory.ExternalOpData1) ? cf_wih.external_op_data1 : "__NA";

            // Nested step data is loaded only when the step mode is exactly ALL;
            // StepQueryParameters must not be null.
            if (this._InstanceQueryParameters.StepQueryParameters.StepPopulationMode == StepListingMode.ALL) {
                workerInstanceHistory.Step = this._StepServices.Get(webApiContext, cf_wih);
            }

            // The null check on the submission skips rows that have no linked submission even when
            // ALL is requested.
            if (this._InstanceQueryParameters.SubmissionQueryParameters.SubmissionPopulationMode == SubmissionListingMode.ALL && cf_wih.submission != null) {
                workerInstanceHistory.Submission = this._SubmissionServices.Get(webApiContext, cf_wih);
            }

            return workerInstanceHistory;
        }


        public WorkerInstanceHistoryDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, string sort, string filterByName, string lastQueryTime) {
            WorkerInstanceHistoryDCListResponse _WorkerInstanceHistoryDCListResponse = new WorkerInstanceHistoryDCListResponse();

            return _WorkerInstanceHistoryDCListResponse;
        }

        protected Expression<Func<cf_bp_worker_instance_history, bool>> GetFilterCriteria(IEntityContext appContext, string filterByName, LfFormsUser currentLogonUser, string lastQueryTime) {
            Expression<Func<cf_bp_worker_instance_history, bool>> filterCriteria = null;
            return filterCriteria;

        }

        #endregion  data retrieval

    }
}
