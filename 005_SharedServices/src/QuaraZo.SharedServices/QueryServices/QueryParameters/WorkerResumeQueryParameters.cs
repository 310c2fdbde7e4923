/*
 * Gathers the options for querying worker resume records, together with the listing modes and
 * field lists for related instances and worker instances. Initialize, reached through the public
 * constructor, parses each mode string case-insensitively into its enum, leaving the default value
 * when parsing fails, and stores a field list only when its own mode is not NONE. Comma-separated
 * approver names and worker statuses are split into arrays, and the getters expose the results
 * read-only.
 */
using System;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial class WorkerResumeQueryParameters : DCFieldsSelectorBase, IWorkerResumeQueryParameters, IApiQueryParameters
    {
        WorkerResumeListingMode _WorkerResumeMode;
        InstanceListingMode _InstanceListingMode;
        WorkerInstanceListingMode _WorkerInstanceMode;
        WorkerResumePreLoadingComponents _PreLoadingComponents;
        string[] _ApprovalList = new string[] { };
        string _InstanceFields;
        string _WorkerInstanceFields;
        /// <summary>
        /// Starts empty so WorkerResumeStatus returns an empty array when no status string was
        /// given; the getter builds a new array from the list on each call.
        /// </summary>
        List<WorkerInstanceToResumeStatus> _WorkerResumeStatus = new List<WorkerInstanceToResumeStatus>();
        string _instanceStatus;
        string[] _Empty = new string[] { };

        public string InstanceStatus
        {
            get { return _instanceStatus; }
        }


        public WorkerResumeListingMode WorkerResumeListingMode
        {
            get { return _WorkerResumeMode; }
        }

        public InstanceListingMode InstanceListingMode
        {
            get { return _InstanceListingMode; }
        }

        public WorkerInstanceListingMode WorkerInstanceListingMode
        {
            get { return _WorkerInstanceMode; }
        }

        public WorkerResumePreLoadingComponents PreLoadingComponents
        {
            get { return _PreLoadingComponents; }
        }

        public WorkerInstanceToResumeStatus[] WorkerResumeStatus
        {
            get { return _WorkerResumeStatus.ToArray(); }
        }

        public string InstanceFields
        {
            get { return _InstanceFields; }
        }

        public string WorkerInstanceFields
        {
            get { return _WorkerInstanceFields; }
        }

        public string[] ApprovalList
        {
            get
            {
                // Any entry equal to "all", in any case, cancels the whole list: "a,All" yields
                // the shared empty array.
                if (_ApprovalList.Any(t => t.ToLower() == "all"))
                {
                    return _Empty;
                }
                return _ApprovalList;
            }
        }

        private WorkerResumeQueryParameters()
        {
        }

        public WorkerResumeQueryParameters(string workerResumeMode, string workerResume_fields, string filterByAssignedUsers, string workerMode, string worker_fields, string instanceMode, string instance_fields, string instanceStatus = "", string workerStatus = "")
            : this()
        {
            this.Initialize(workerResumeMode, workerResume_fields, filterByAssignedUsers, workerMode, worker_fields, instanceMode, instance_fields, instanceStatus, workerStatus);
        }

        /// <summary>
        /// Public and callable again; fields whose conditions fail on a later call keep their
        /// earlier values.
        /// </summary>
        public void Initialize(string workerResumeMode, string workerResume_fields, string filterByAssignedUsers, string workerMode, string worker_fields, string instanceMode, string instance_fields, string instanceStatus, string workerStatus)
        {
            Enum.TryParse(workerResumeMode, ignoreCase: true, result: out _WorkerResumeMode);
            Enum.TryParse(instanceMode, ignoreCase: true, result: out _InstanceListingMode);
            Enum.TryParse(workerMode, ignoreCase: true, result: out _WorkerInstanceMode);

            if (_InstanceListingMode != InstanceListingMode.NONE)
            {
                _InstanceFields = instance_fields;
            }

            if (_WorkerInstanceMode != WorkerInstanceListingMode.NONE)
            {
                _WorkerInstanceFields = worker_fields;
            }

            // Only null becomes "all"; the constructor's default of an empty string is stored
            // unchanged.
            if (instanceStatus != null)
            {
                _instanceStatus = instanceStatus;
            }
            else
            {
                _instanceStatus = "all";
            }

            // The approver filter is read only when resume records are listed at all; with mode
            // NONE both the resume field list and filterByAssignedUsers are ignored.
            if (_WorkerResumeMode != WorkerResumeListingMode.NONE)
            {
                _FieldArrayStr = workerResume_fields;
                
                if (!string.IsNullOrEmpty(filterByAssignedUsers))
                {
                    _ApprovalList = filterByAssignedUsers.Split(',');
                }
            }

            if (workerStatus != null)
            {
                // A fresh list replaces any earlier one, and each comma-separated token that fails
                // to parse is dropped, so a string of two tokens of which one is unknown yields
                // one status. An empty string yields no statuses.
                _WorkerResumeStatus = new List<WorkerInstanceToResumeStatus>();
                WorkerInstanceToResumeStatus cat;
                foreach (string str in workerStatus.Split(','))
                {
                    if (Enum.TryParse(str, ignoreCase: true, result: out cat))
                    {
                        _WorkerResumeStatus.Add(cat);
                    }
                }
            }
        }
    }
}
