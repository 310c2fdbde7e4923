/*
 * Holds worker instance history parameters plus the step and submission parameters nested under
 * them. Initialize parses the history mode case-insensitively; only a mode other than NONE stores
 * the field list and builds both child objects.
 */
using System;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial class WorkerInstanceHistoryQueryParameters : DCFieldsSelectorBase, IWorkerInstanceHistoryQueryParameters, IApiQueryParameters
    {
        private WorkerInstanceHistoryListingMode _WorkerInstanceHistoryMode;

        /// <summary>
        /// Null while the history mode is NONE unless assigned through the setter, so readers must
        /// allow for null.
        /// </summary>
        public IStepQueryParameters StepQueryParameters { get; set; }
        public ISubmissionQueryParameters SubmissionQueryParameters { get; set; }

        public WorkerInstanceHistoryListingMode WorkerInstanceHistoryListingMode
        {
            get { return _WorkerInstanceHistoryMode; }
        }

        private WorkerInstanceHistoryQueryParameters()
        {
        }

        public WorkerInstanceHistoryQueryParameters(string workerHistoryMode, string workerhistory_fields, string stepMode, string step_fields, string submissionMode, string submission_fields)
            : this()
        {
            this.Initialize(workerHistoryMode, workerhistory_fields, stepMode, step_fields, submissionMode, submission_fields);
        }

        public void Initialize(string workerHistoryMode, string workerhistory_fields, string stepMode, string step_fields, string submissionMode, string submission_fields)
        {
            Enum.TryParse(workerHistoryMode, ignoreCase: true, result: out _WorkerInstanceHistoryMode);

            if (_WorkerInstanceHistoryMode != WorkerInstanceHistoryListingMode.NONE)
            {
                _FieldArrayStr = workerhistory_fields;
                // Each child applies the same NONE rule to its own mode, so a requested history
                // can still carry a step or submission object with no field list.
                this.StepQueryParameters = new StepQueryParameters(stepMode, step_fields);
                this.SubmissionQueryParameters = new SubmissionQueryParameters(submissionMode, submission_fields);
            }
        }
    }
}
