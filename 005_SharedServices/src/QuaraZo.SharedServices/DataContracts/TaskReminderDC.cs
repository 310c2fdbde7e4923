/*
 * Data contract for a process's task reminders: a reminder carrying only its id and process id,
 * plus the list type that RoutingObjectDC's taskReminders member uses.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A task reminder of a process (cf_bp_task_reminders).
    /// </summary>
    [DataContract(Name = "taskReminder", Namespace = "")]
    public class TaskReminderDC : BaseModel
    {
        /// <summary>
        /// Both members are nullable and set EmitDefaultValue = false, so an unset id or process id
        /// is left out of the output.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int? ProcessId { get; set; }
    }

    [CollectionDataContract(Name = "taskReminders", Namespace = "", ItemName = "taskReminder")]
    public class TaskReminderDCList : BaseModelList<TaskReminderDC>
    {
    }
}
