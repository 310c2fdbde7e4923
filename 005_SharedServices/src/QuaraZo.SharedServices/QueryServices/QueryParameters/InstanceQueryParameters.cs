using System;
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq;


namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public class InstanceQueryParameters : DCFieldsSelectorBase, IInstanceQueryParameters, IApiQueryParameters
    {
        private InstanceListingMode _InstanceMode;
        private TotalCountListingMode _TotalCountPopulationMode;
        private string[] _Empty = new string[] { };
        private string[] _StartedByList = new string[] { };
        private string[] _AssignedToList = new string[] { };
        private string[] _BpIdsList = new string[] { };
        private string[] _Categories = new string[] { };
        private string[] _SubmissionByList = new string[] { };

        /// <summary>
        /// Retrieves the WorkerInstanceQueryParams that are used to populate the child records
        /// </summary>
        public IWorkerInstanceQueryParameters WorkerInstanceQueryParameters { get; set; }

        public TotalCountListingMode TotalCountPopulationMode {
            get { return _TotalCountPopulationMode; }
        }

        public InstanceQueryParameters()
        {
        }

        public InstanceListingMode InstanceMode
        {
            get { return _InstanceMode; }
        }

        /// <summary>
        /// Retrieves the array of full user names to filter on when searching for StartedBy.
        /// This array is also filtered for un-wanted "all" elements
        /// </summary>
        public string[] StartedByList
        {
            get
            {
                if(_StartedByList.Any(t => t.ToLower() == "all"))
                {
                    return _Empty;
                }
                return _StartedByList;
            }
        }

        /// <summary>
        /// Retrieves the array of BPIds as filter to search instances on
        /// </summary>
        public int[] BpIdsList
        {
            get
            {
                return _BpIdsList.Select(n => Convert.ToInt32(n)).ToArray();
            }
        }

        /// <summary>
        /// Retrieves the array of full user names to filter on when searching for SubmittedBy.
        /// This array is also filtered for un-wanted "all" elements
        /// </summary>
        public string[] SubmissionByList
        {
            get
            {
                if (_SubmissionByList.Any(t => t.ToLower() == "all"))
                {
                    return _Empty;
                }
                return _SubmissionByList;
            }
        }

        /// <summary>
        /// Retrieves the array of full user names to filter on when searching for AssignedTo.
        /// This array is also filtered for un-wanted "all" elements
        /// </summary>
        public string[] AssignedToList
        {
            get
            {
                if (_AssignedToList.Any(t => t.ToLower() == "all"))
                {
                    return _Empty;
                }
                return _AssignedToList;
            }
        }

        /// <summary>
        /// Returns the array of categories as given by the 
        /// api call, but converts it to int array mapped onto the
        /// WorkerInstanceCategory enum. It returns int as long as
        /// InstanceCategory is not a flags enum.
        /// </summary>
        public int[] Categories
        {
            get
            {
                InstanceCategory cat;
                List<int> listInt = new List<int> { };
                foreach (string str in _Categories)
                {
                    if (Enum.TryParse(str, ignoreCase: true, result: out cat))
                    {
                        if (cat.HasFlag(InstanceCategory.ARCHIVED))
                        {
                            listInt.Add((int)(WorkerInstanceCategory.ARCHIVED));
                        }
                        if (cat.HasFlag(InstanceCategory.CANCELLED))
                        {
                            listInt.Add((int)(WorkerInstanceCategory.CANCELLED));
                        }
                        if (cat.HasFlag(InstanceCategory.COMPLETED))
                        {
                            listInt.Add((int)(WorkerInstanceCategory.COMPLETED));
                        }
                        if (cat.HasFlag(InstanceCategory.RUNNING))
                        {
                            listInt.Add((int)(WorkerInstanceCategory.RUNNING));
                        }
                        if (cat.HasFlag(InstanceCategory.TERMINATED))
                        {
                            listInt.Add((int)(WorkerInstanceCategory.TERMINATED));
                        }
                    }
                }
                return listInt.ToArray();
            }
        }

        public InstanceQueryParameters(string instanceMode, string instance_fields, string steps_fields, string totalCountMode, string startedByList, string assignedToList, string submissionByList, string bpIdsList, string categories, 
            string workerMode, string worker_fields, string workerHistoryMode, string worker_history_fields, 
            string stepMode, string step_fields, string submissionMode, string submission_fields, string workerResumeMode, string workerResume_fields, string filterByAssignedUsers)
            : this()
        {
            Enum.TryParse(instanceMode, ignoreCase: true, result: out _InstanceMode);

            this.WorkerInstanceQueryParameters = new WorkerInstanceQueryParameters(workerMode, worker_fields, 
                workerHistoryMode, worker_history_fields, stepMode, step_fields, submissionMode, submission_fields, 
                workerResumeMode, workerResume_fields, filterByAssignedUsers);

            Enum.TryParse(totalCountMode, ignoreCase: true, result: out _TotalCountPopulationMode);
            
            _FieldArrayStr = instance_fields;

            //if we have the startedByList, split it to prepare for it to be an array
            if (!string.IsNullOrEmpty(startedByList))
            {
                _StartedByList = startedByList.Split(',');
            }

            //if we have the assignedToList, split it to prepare for it to be an array
            if (!string.IsNullOrEmpty(assignedToList))
            {
                _AssignedToList = assignedToList.Split(',');
            }

            //if we have the bpIdsList, split it to prepare for it to be an array
            if (!string.IsNullOrEmpty(bpIdsList))
            {
                _BpIdsList = bpIdsList.Split(',');
            }

            //if we have the submissionByList, split it to prepare for it to be an array
            if (!string.IsNullOrEmpty(submissionByList))
            {
                _SubmissionByList = submissionByList.Split(',');
            }

            if (!string.IsNullOrEmpty(categories))
            {
                _Categories = categories.Split(',');
            }
            else
            {
                _Categories = new string[] { "all" };
            }
        }
    }
}
