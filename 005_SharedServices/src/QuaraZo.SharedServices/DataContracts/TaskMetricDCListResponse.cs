using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>A page of the tasks of a business process (its monitor) or of the signed-in user, with how many the search keeps.</summary>
    [DataContract(Name = "taskMetricResponse", Namespace = "")]
    public class TaskMetricDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "tasks")]
        public WorkerResumeDCList Tasks { get; set; }
    }

    /// <summary>The actions (the buttons' labels) the tasks of the business process, or of every one the user monitors, were submitted with.</summary>
    [DataContract(Name = "taskSubmissionActions", Namespace = "")]
    public class TaskSubmissionActionsDC
    {
        [DataMember(Name = "actions")]
        public List<string> Actions { get; set; }
    }
}
