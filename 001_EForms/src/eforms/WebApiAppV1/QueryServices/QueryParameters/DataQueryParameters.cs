/*
 * Holds the options for a data query as read-only values set through constructors that chain down
 * to Initialize. Mode and extended-info strings are parsed case-insensitively into enums, and text
 * that does not parse leaves the enum at its default value instead of throwing.
 */
using System;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class DataQueryParameters:DCFieldsSelectorBase, IDataQueryParameters, IApiQueryParameters
    {
        private int _InstanceId;
        private int _SubmissionId;
        private bool _OnlySummaryVariables;
        private DataListingMode _DataMode;

        public int InstanceId
        {
            get {
                return _InstanceId;
            }
        }

        public int SubmissionId {
            get
            {
                return _SubmissionId;
            }
        }

        public DataListingMode DataPopulationMode
        {
            get { 
                return _DataMode; 
            }
        }

        public bool OnlySummaryVariables
        {
            get
            {
                return _OnlySummaryVariables;
            }
        }

        private bool _OnlySingleSubmission;
        private ExtendedDataInfo _ExtDataInfo;
        private string _ResumeId;

        public bool OnlySingleSubmission
        {
            get { return _OnlySingleSubmission; }
        }

        public ExtendedDataInfo GetExtDataInfo
        {
            get { return _ExtDataInfo; }
        }

        public string ResumeId
        {
            get { return _ResumeId; }
        }

        public DataQueryParameters(int instanceId, int submissionId, string mode, bool onlySummaryVariables, bool singleSubmission, string extendedInfo)
            : this(instanceId, submissionId, mode, onlySummaryVariables)
        {
            _OnlySingleSubmission = singleSubmission;
            // Runs after the chained constructor has already called Initialize, so these two
            // values add to, rather than replace, what it set.
            Enum.TryParse(extendedInfo, ignoreCase: true, result: out _ExtDataInfo);
        }

        /// <summary>The data of the task <paramref name="workerresumeId"/>, all of it.</summary>
        public DataQueryParameters(int workerresumeId, int submissionId, string extendedInfo)
            : this(workerresumeId.ToString(), submissionId)
        {
            Enum.TryParse(extendedInfo, ignoreCase: true, result: out _ExtDataInfo);
        }

        /// <summary>The data of the task <paramref name="resumeId"/> (or of the submission), all of it.</summary>
        public DataQueryParameters(string resumeId, int submissionId)
            : this(-1, submissionId, DataListingMode.ALL.ToString(), false)
        {
            // Set after the chained constructor: for resume id "42" and submission 7 the result
            // has InstanceId -1, mode ALL, no summary-only filter and ResumeId "42".
            _ResumeId = resumeId;
        }

        public DataQueryParameters(int instanceId, int submissionId, string mode, bool onlySummaryVariables)
        {
            this.Initialize(instanceId, submissionId, mode, onlySummaryVariables);
        }

        /// <summary>
        /// Public, so it can be called again later; it rewrites only instance, submission, summary
        /// flag and mode, leaving single-submission, extended info and resume id as they were.
        /// </summary>
        public void Initialize(int instanceId, int submissionId, string mode, bool onlySummaryVariables)
        {
            _InstanceId = instanceId;
            _SubmissionId = submissionId;
            _OnlySummaryVariables = onlySummaryVariables;
            Enum.TryParse(mode, ignoreCase: true, result: out _DataMode);
        }
    }
}
