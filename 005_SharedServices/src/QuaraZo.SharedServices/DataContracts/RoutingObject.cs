/*
 * Data contracts for a process's routing as the API serializes it: its steps, transitions,
 * non-executable items and task reminders. The file also holds a collection type for steps and a
 * response that pairs a page of them with a nullable total count. Every contract uses an empty
 * namespace, so element names are just the Name values given.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "routingObject", Namespace = "")]
    public class RoutingObjectDC
    {
        /// <summary>
        /// EmitDefaultValue = false leaves any of these four members out of the output when it is
        /// null. On input, a member that is absent stays null.
        /// </summary>
        [DataMember(Name = "steps", EmitDefaultValue = false)]
        public List<StepDC> StepList { get; set; }
        [DataMember(Name = "transitions", EmitDefaultValue = false)]
        public List<TransitionDC> TransitionList { get; set; }
        [DataMember(Name = "nonExecutables", EmitDefaultValue = false)]
        public NonExecutableDCList NonExecutableList { get; set; }
        [DataMember(Name = "taskReminders", EmitDefaultValue = false)]
        public TaskReminderDCList TaskReminderList { get; set; }
    }

    [CollectionDataContract(Name = "steps", ItemName = "step", Namespace = "")]
    public class StepDCList : BaseModelList<StepDC>
    {
    }

    [DataContract(Name = "stepResponse", Namespace = "")]
    public class StepDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }
        [DataMember(Name = "steps")]
        public StepDCList StepDCList { get; set; }
    }
}
