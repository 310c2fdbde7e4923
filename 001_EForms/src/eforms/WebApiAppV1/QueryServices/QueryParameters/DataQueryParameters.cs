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

        public DataQueryParameters(int instanceId, int submissionId, string mode, bool onlySummaryVariables)
        {
            this.Initialize(instanceId, submissionId, mode, onlySummaryVariables);
        }

        public void Initialize(int instanceId, int submissionId, string mode, bool onlySummaryVariables)
        {
            _InstanceId = instanceId;
            _SubmissionId = submissionId;
            _OnlySummaryVariables = onlySummaryVariables;
            Enum.TryParse(mode, ignoreCase: true, result: out _DataMode);
        }
    }
}
