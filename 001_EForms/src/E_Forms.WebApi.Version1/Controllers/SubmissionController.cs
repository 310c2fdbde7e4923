/*
 * Answers the two GETs for submissions through the submission query service. The base controller's
 * Initialize sets up the request's Web API context before either action runs. Each action builds
 * SubmissionServices from that context and the mode and field selections. The list action then
 * passes paging, sorting, filters and team ids, and the single action passes only the id.
 */
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    /// <summary>
    /// The submissions the signed-in user made or can see (completed tasks of the process instances), through the
    /// submission query services.
    /// </summary>
    public class SubmissionController : MainController
    {
        // GET webapi/v1/submission?limit=20&offset=0&sort=date_completed_des
        [ActionName("DefaultWebApiAction")]
        public SubmissionDCListResponse Get(
            string submissionMode = "all",
            string submission_fields = "all",
            string paymentHistoryMode = "none",
            string paymentHistory_fields = "",
            int limit = 20,
            int offset = 0,
            string sort = "date_completed_des",
            string sortThenBy = "",
            string filterByStepName = "",
            string filterByBPName = "",
            string filterByInstanceName = "",
            string filterByInitiatorName = "",
            string filterBySubmitterName = "",
            string filterByTeamName = "",
            bool FilterOr = true,
            string lastQueryTime = "",
            string teamIds = "")
        {
            // The mode and field parameters shape the service when it is constructed, while
            // paging, sort order, name filters, FilterOr, lastQueryTime and teamIds go to the Get
            // call.
            var services = new SubmissionServices(_WebApiContext, submissionMode, submission_fields, paymentHistoryMode, paymentHistory_fields);
            // Without query parameters, this returns the first 20 submissions from offset 0,
            // sorted by date_completed_des.
            return services.Get(_WebApiContext, limit, offset, sort, sortThenBy, filterByStepName, filterByBPName, filterByInstanceName,
                filterByInitiatorName, filterBySubmitterName, filterByTeamName, lastQueryTime, FilterOr, teamIds);
        }

        // GET webapi/v1/submission/5
        [ActionName("DefaultWebApiAction")]
        public SubmissionDC Get(int id,
            string submissionMode = "all",
            string submission_fields = "all",
            string paymentHistoryMode = "none",
            string paymentHistory_fields = "")
        {
            // The same mode and field defaults as the list action apply here, so a single
            // submission is shaped the same way as each row of the list.
            var services = new SubmissionServices(_WebApiContext, submissionMode, submission_fields, paymentHistoryMode, paymentHistory_fields);
            // Only the context and the id are passed, so filters and paging do not apply to this
            // lookup.
            return services.Get(_WebApiContext, id);
        }
    }
}
