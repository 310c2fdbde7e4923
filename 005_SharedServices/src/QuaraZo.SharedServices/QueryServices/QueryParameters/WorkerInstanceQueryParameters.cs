/*
 * Builds the worker instance query parameters and, beneath them, the step, history and resume
 * parameter objects. Initialize parses the worker mode and, only when it is not NONE, stores the
 * worker field list and creates the three children, passing each its slice of the arguments.
 */
using System;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public class WorkerInstanceQueryParameters : DCFieldsSelectorBase, IWorkerInstanceQueryParameters, IApiQueryParameters
    {
        private WorkerInstanceListingMode _WorkerInstanceMode;
        private FormPreLoadingComponents _PreLoadingComponents;

        public IStepQueryParameters StepQueryParameters {get;set; }
        public IWorkerInstanceHistoryQueryParameters WorkerInstanceHistoryQueryParameters { get; set; }

        public IWorkerResumeQueryParameters WorkerResumeQueryParameters { get; set; }

        /// <summary>
        /// Returns the same parsed mode as WorkerInstanceListingMode below.
        /// </summary>
        public WorkerInstanceListingMode WorkerInstancePopulationMode
        {
            get { return _WorkerInstanceMode; }
        }

        private WorkerInstanceQueryParameters()
        {
        }

        public WorkerInstanceListingMode WorkerInstanceListingMode
        {
            get { return _WorkerInstanceMode; }
        }

        public WorkerInstanceQueryParameters(string workerInstanceMode, string worker_fields, string workerHistoryMode, string worker_history_fields, string stepMode, string step_fields, string submissionMode, string submission_fields, string workerResumeMode, string workerResume_fields, string filterByAssignedUsers)
            : this()
        {
            this.Initialize(workerInstanceMode, worker_fields, workerHistoryMode, worker_history_fields, stepMode, step_fields, submissionMode, submission_fields, workerResumeMode, workerResume_fields, filterByAssignedUsers);
        }

        public void Initialize(string workerMode, string worker_fields, string workerHistoryMode, string worker_history_fields, string stepMode, string step_fields, string submissionMode, string submission_fields, string workerResumeMode, string workerResume_fields, string filterByAssignedUsers)
        {
            // Case-insensitive parse; a null or unrecognised workerMode yields the enum's zero
            // value, and the false result is ignored.
            Enum.TryParse(workerMode, ignoreCase: true, result: out _WorkerInstanceMode);

            if (_WorkerInstanceMode != WorkerInstanceListingMode.NONE)
            {
                _FieldArrayStr = worker_fields;
                // The same stepMode and step_fields also go to the history object, so the step
                // object built here and the one inside the history object use one mode and field
                // list.
                this.StepQueryParameters = new StepQueryParameters(stepMode, step_fields);
                this.WorkerInstanceHistoryQueryParameters = new WorkerInstanceHistoryQueryParameters(workerHistoryMode, worker_history_fields, stepMode, step_fields, submissionMode, submission_fields);
                // Only the resume mode, fields and filterByAssignedUsers come from the request;
                // the remaining six arguments are fixed to "none" or empty strings.
                this.WorkerResumeQueryParameters = new WorkerResumeQueryParameters(workerResumeMode, workerResume_fields, filterByAssignedUsers, "none", "", "none", "", "", "");
            }
        }
    }
}
