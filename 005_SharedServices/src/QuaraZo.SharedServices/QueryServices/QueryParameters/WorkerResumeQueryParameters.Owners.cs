/*
 * Adds the task-owner, approval, offline and team-field filters to the task-list parameters; the
 * twelve-argument constructor runs the nine-argument one and then stores them. ReplaceSelfWithSID
 * turns "self", in any case, into a given sid in the owner, the approval and each approval-list
 * entry. Filters read before that call still hold the word.
 */
using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial class WorkerResumeQueryParameters
    {
        private const string SELF = "self";

        private string _Owner;
        private string _Approval;
        private BPOfflineFilter _BPOfflineFilter;
        private string _TeamFields;

        public string Owner
        {
            get { return _Owner; }
        }

        public string Approval
        {
            get { return _Approval; }
        }

        public BPOfflineFilter BPOfflineFilter
        {
            get { return _BPOfflineFilter; }
        }

        public string TeamFields
        {
            get { return _TeamFields; }
        }

        /// <param name="filterByTaskOwner">Sid of the task owner, "self" for the signed-in user, "none" for the tasks nobody owns.</param>
        /// <param name="offline">"all", "onlyautooffline" or "notautooffline".</param>
        /// <param name="team_fields">Fields of the tasks' teams.</param>
        public WorkerResumeQueryParameters(string workerResumeMode, string workerResume_fields, string filterByAssignedUsers, string workerMode, string worker_fields, string instanceMode, string instance_fields, string instanceStatus, string workerStatus, string filterByTaskOwner, string offline, string team_fields)
            : this(workerResumeMode, workerResume_fields, filterByAssignedUsers, workerMode, worker_fields, instanceMode, instance_fields, instanceStatus, workerStatus)
        {
            _Owner = filterByTaskOwner;
            // The approval filter is the same string as filterByAssignedUsers, which the chained
            // constructor also receives.
            _Approval = filterByAssignedUsers;
            // Case is ignored; unknown or missing text leaves ALL (0), so there is no offline
            // filtering.
            Enum.TryParse(offline, true, out _BPOfflineFilter);
            _TeamFields = team_fields;
        }

        public void ReplaceSelfWithSID(string sid)
        {
            if (string.Equals(_Owner, SELF, StringComparison.OrdinalIgnoreCase))
            {
                _Owner = sid;
            }
            if (string.Equals(_Approval, SELF, StringComparison.OrdinalIgnoreCase))
            {
                _Approval = sid;
            }
            // Matching entries are rewritten in place in the array, e.g. {"self","S-1"} with sid
            // "S-9" becomes {"S-9","S-1"}.
            for (int i = 0; i < _ApprovalList.Length; i++)
            {
                if (string.Equals(_ApprovalList[i], SELF, StringComparison.OrdinalIgnoreCase))
                {
                    _ApprovalList[i] = sid;
                }
            }
        }
    }
}
