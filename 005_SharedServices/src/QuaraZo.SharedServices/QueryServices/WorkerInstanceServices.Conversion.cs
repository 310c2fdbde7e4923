/*
 * Lets a WorkerInstanceServices object keep a Web API context, so a worker instance entity can be
 * converted to its data contract without passing the context on each call. The constructor hands
 * every query parameter on to the other constructor and then stores the context.
 */
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WorkerInstanceServices
    {
        /// <summary>
        /// Set by the constructor below and read by the one-argument ConvertToDataContract.
        /// </summary>
        private IWebApiContext _WebApiContext;

        /// <summary>For a caller that converts worker instances one by one for the Web API context it holds.</summary>
        public WorkerInstanceServices(IWebApiContext webApiContext,
            string workerMode,
            string worker_fields,
            string workerHistoryMode,
            string worker_history_fields,
            string stepMode,
            string step_fields,
            string submissionMode,
            string submission_fields = "",
            string submissionfilterBy = "",
            string submissionfilterValue = "",
            string workerResumeMode = "",
            string workerResume_fields = "",
            string filterByAssignedUsers = "")
            : this(workerMode, worker_fields, workerHistoryMode, worker_history_fields, stepMode, step_fields, submissionMode, submission_fields,
                  submissionfilterBy, submissionfilterValue, workerResumeMode, workerResume_fields, filterByAssignedUsers)
        {
            _WebApiContext = webApiContext;
        }

        public WorkerInstanceDC ConvertToDataContract(cf_bp_worker_instances cf_w)
        {
            // Passes the stored context to the two-argument overload, which does the conversion.
            return ConvertToDataContract(_WebApiContext, cf_w);
        }
    }
}
