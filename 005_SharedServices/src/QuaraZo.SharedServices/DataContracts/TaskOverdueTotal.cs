/*
 * Data contract for one entry of an overdue-task total, serialized as "taskoverduetotal". It holds
 * the task's name and instance, due date, resume id and step, the counts Total and LikelyOverdue,
 * and its approvers. Its value members are nullable, and no member sets EmitDefaultValue, so unset
 * values are still written as nil.
 */
using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "taskoverduetotal", Namespace = "")]
    public class TaskOverdueTotal : BaseModel
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Name = "dueDate")]
        public DateTime? DueDate { get; set; }

        [DataMember(Name = "instanceId")]
        public int? InstanceId { get; set; }

        [DataMember(Name = "resumeId")]
        public string ResumeId { get; set; }

        [DataMember(Name = "total")]
        public int? Total { get; set; }

        [DataMember(Name = "likelyOverdue")]
        public int? LikelyOverdue { get; set; }

        [DataMember(Name = "stepId")]
        public int? StepId { get; set; }

        [DataMember(Name = "approvers")]
        public ApproverDCList ApproverList { get; set; }
    }
}
