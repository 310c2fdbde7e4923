/*
 * Serves task-metric listings over the Web API, either for one business process or for the current
 * user across processes, and also stores the task columns a user chooses to show and returns task
 * submission actions. Each listing action reads the option that disables expensive monitor
 * searches, builds a TaskMetricServices from the request's field, filter, task-mode and
 * retrieval-mode settings, and hands the paging and sorting arguments to it. An audit event is
 * recorded only after the query returns. When the service throws LFFormsException with
 * BPMonitorNotExist, a failure event is recorded and the exception is rethrown; other errors
 * propagate with no audit.
 */
using Forms.Auditing.Event;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class TaskMetricController : MainController
    {
        /// <summary>
        /// Unless the caller overrides them, the first 20 tasks from offset 0 come back sorted by
        /// task name ascending.
        /// </summary>
        [ActionName("DefaultWebApiAction")]
        public TaskMetricDCListResponse Get(int bpid, string filter, string taskFields = "all", string sortBy = "taskName_asc",
            string thenSortBy = "taskName_asc", string searchBy = "", int limit = 20, int offset = 0, string taskMode = "default",
            string retrievalMode = "")
        {
            // The option is read on every request, so a change to it applies to the next call
            // without a restart.
            bool disableMonitorExpensiveSearch = _OptionRepository.GetDisableMonitorExpensiveSearch();

            TaskMetricServices taskMetricServices = new TaskMetricServices(
                _WebApiContext,
                taskFields,
                filter,
                taskMode,
                retrievalMode,
                disableMonitorExpensiveSearch);

            TaskMetricDCListResponse taskMetricDCList;
            try
            {
                taskMetricDCList = taskMetricServices.Get(bpid, sortBy, thenSortBy, searchBy, limit, offset);
            }
            catch (LFFormsException e)
            {
                // Only this one error code gets a failure audit; any other LFFormsException, or
                // any other exception type, leaves no audit record.
                if (e.GetErrorCode() == FormsErrorCode.BPMonitorNotExist)
                {
                    AuditTaskViewListAndInsightsReportTasksView(bpid, retrievalMode, FormsErrorCode.BPMonitorNotExist);
                }

                // Bare throw rethrows the same exception with its stack trace, so the client sees
                // the service's error after the audit.
                throw;
            }

            // Because this follows the try block, a success event is recorded only when the query
            // completed.
            AuditTaskViewListAndInsightsReportTasksView(bpid, retrievalMode);
            return taskMetricDCList;
        }

        [ActionName("GetUserTasks")]
        public TaskMetricDCListResponse GetUserTasks(string filter, string taskFields = "all", 
            string sortBy = "taskName_asc", string thenSortBy = "taskName_asc", string searchBy = "",
            int limit = 20, int offset = 0, string taskMode = "default", string retrievalMode = "")
        {
            bool disableMonitorExpensiveSearch = _OptionRepository.GetDisableMonitorExpensiveSearch();

            TaskMetricServices taskMetricServices = new TaskMetricServices(
                _WebApiContext,
                taskFields,
                filter,
                taskMode,
                retrievalMode,
                disableMonitorExpensiveSearch);
            try
            {
                var taskMetricDCList = taskMetricServices.GetUserTasks(sortBy, thenSortBy, searchBy, limit, offset);
                // Listing spans all processes, so the event is marked "all" with null process id
                // and name.
                FormsAuditEventFactory.TaskViewList(
                        HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity,
                        Forms.Auditing.Model.AuditListingAllProcess.all,
                        null,
                        null)
                    .Record();

                return taskMetricDCList;
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.BPMonitorNotExist)
                {
                    FormsAuditEventFactory.TaskViewList(
                            HttpContext.Current.Request.UserAgent,
                            HttpContext.Current.User.Identity,
                            Forms.Auditing.Model.AuditListingAllProcess.all,
                            null,
                            null)
                        .RecordFailure(FormsErrorCode.BPMonitorNotExist);
                }

                throw;
            }
        }

        [ActionName("SetShownColumns")]
        [HttpPost]
        public void SetShownColumns(int? bpid, [FromBody] List<string> columns)
        {
            // Names that are not keys of DEFAULT_DISPLAY_NAMES are dropped. For example, ["a","x"]
            // where only "a" is a key stores ["a"], and if no name matches an empty list is
            // stored.
            List<string> filteredColumns = columns.Where(c => TaskConstants.DEFAULT_DISPLAY_NAMES.ContainsKey(c)).ToList();
            // A missing bpid saves the user's cross-process column choice; a value saves the
            // choice for that process only.
            if (!bpid.HasValue)
            {
                _WebApiContext.UserRepository.SetUserTaskShownColumns(_WebApiContext.CurrentLogonUserStub.SID, filteredColumns);
            }
            else
            {
                _WebApiContext.UserRepository.SetTaskShownColumns(_WebApiContext.CurrentLogonUserStub.SID, bpid.Value, filteredColumns);
            }

            // Commits the change made through the user repository in the shared application
            // context.
            _WebApiContext.AppContext.Commit();
        }

        [ActionName("GetTaskSubmissionActions")]
        public TaskSubmissionActionsDC GetTaskSubmissionActions(int? bpid = null)
        {
            TaskMetricServices taskMetricServices = new TaskMetricServices(_WebApiContext);
            return taskMetricServices.GetTaskSubmissionActions(bpid);
        }

        /// <summary>
        /// Returns without recording anything when the audit logger is disabled or no process has
        /// this bpid. A null errorCode records success; a value records that failure.
        /// </summary>
        private void AuditTaskViewListAndInsightsReportTasksView(
            int bpid,
            string retrievalMode,
            FormsErrorCode? errorCode = null)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            var bp = _BusinessProcessRepository.Find(bpid);
            if (bp == null)
            {
                return;
            }

            // Exact, case-sensitive match: only "monitoring" yields a task-view-list event, and
            // any other value, including the empty default, yields an insights-report event.
            if (retrievalMode == "monitoring")
            {
                AuditTaskViewList(bp, errorCode);
                return;
            }

            AuditInsightsReportTasksView(bp, errorCode);
        }

        private void AuditTaskViewList(cf_business_processes bp, FormsErrorCode? errorCode = null)
        {
            FormsAuditEventFactory.TaskViewList(
                    HttpContext.Current.Request.UserAgent,
                    HttpContext.Current.User.Identity,
                    Forms.Auditing.Model.AuditListingAllProcess.subprocess,
                    bp.bp_id,
                    bp.name)
                .RecordSuccessOrFailure(errorCode);
        }

        private void AuditInsightsReportTasksView(cf_business_processes bp, FormsErrorCode? errorCode = null)
        {
            FormsAuditEventFactory.InsightsReportTasksView(
                    HttpContext.Current.Request.UserAgent,
                    HttpContext.Current.User.Identity,
                    bp.bp_id,
                    bp.name)
                .RecordSuccessOrFailure(errorCode);
        }
    }
}
