using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class InstanceServices
    {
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
            _WebApiContext = webApiContext;
        }

        /// <summary>
        /// The instance's own data (without its worker instances and without the access check of <see cref="Get(IWebApiContext, int, bool)"/>),
        /// for the signed-in user of the Web API context; its data admin right when that field is selected.
        /// </summary>
        public MainInstanceDC QuickConvertToDataContract(cf_bp_main_instances bp_mi)
        {
            var user = _WebApiContext.CurrentLogonUserStub;
            var selector = new MainInstanceDC();
            bool isDataAdmin = _FieldSelector.IsSelected(() => selector.DataAdminRights)
                && LfFormsRolesServices.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE,
                    bp_mi.cf_bp_processes.bp_id ?? -1, TenantScope.TENANT);
            return ConvertToDataContract(bp_mi, user, _WebApiContext.AppContext, _WebApiContext.UrlHelper, isDataAdmin);
        }

        /// <summary>The instance for <paramref name="currentLogonUser"/>, over the Web API context's application context.</summary>
        public MainInstanceDC ConvertToDataContract(cf_bp_main_instances bp_mi, LfFormsUser currentLogonUser)
        {
            return ConvertToDataContract(bp_mi, currentLogonUser, _WebApiContext.AppContext, _WebApiContext.UrlHelper, false);
        }
    }
}
