/*
 * Carries one step's task counts for the operational dashboard: the total and its split by due
 * state, including the tasks likely to be overdue.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "operationaldashboard", Namespace = "")]
    public class OperationalDashboardDC : BaseModel
    {
        [DataMember(Name = "stepId")]
        public int? StepId { get; set; }

        [DataMember(Name = "taskName")]
        public string TaskName { get; set; }

        [DataMember(Name = "stage")]
        public string Stage { get; set; }

        /// <summary>
        /// Nothing here makes OnTime, DueWithin24Hours, Overdue or LikelyOverdue add up to Total;
        /// the values depend entirely on whoever fills them.
        /// </summary>
        [DataMember(Name = "total")]
        public int? Total { get; set; }

        [DataMember(Name = "onTime")]
        public int? OnTime { get; set; }

        [DataMember(Name = "dueWithin24Hours")]
        public int? DueWithin24Hours { get; set; }

        [DataMember(Name = "overdue")]
        public int? Overdue { get; set; }

        [DataMember(Name = "likelyOverdue")]
        public int? LikelyOverdue { get; set; }
    }
}
