/*
 * Adds a constructor that runs the six-argument one. When the history mode is not NONE, it then
 * rebuilds the submission selection so that the selection also carries the payment-history mode
 * and fields.
 */
namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial class WorkerInstanceHistoryQueryParameters
    {
        /// <summary>As the other constructor, and what of the submissions' payment history to list.</summary>
        public WorkerInstanceHistoryQueryParameters(string workerHistoryMode, string workerhistory_fields, string stepMode, string step_fields,
            string submissionMode, string submission_fields, string paymentHistoryMode, string paymentHistory_fields)
            : this(workerHistoryMode, workerhistory_fields, stepMode, step_fields, submissionMode, submission_fields)
        {
            // With NONE, whatever submission selection the chained constructor left stays as it
            // is, and the payment arguments go unused.
            if (WorkerInstanceHistoryListingMode != WorkerInstanceHistoryListingMode.NONE)
            {
                this.SubmissionQueryParameters = new SubmissionQueryParameters(submissionMode, submission_fields, paymentHistoryMode, paymentHistory_fields);
            }
        }
    }
}
