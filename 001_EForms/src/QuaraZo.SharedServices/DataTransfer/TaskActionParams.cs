using System;

namespace QuaraZo.SharedServices.DataTransfer
{
    /// <summary>The task attributes a task action changes.</summary>
    public enum TaskActionType
    {
        ChangePriority,
        ChangeDueDate
    }

    /// <summary>The new value of the attribute a <see cref="TaskActionType"/> changes.</summary>
    public class TaskActionParams
    {
        /// <summary>The new priority (0 to 3), for <see cref="TaskActionType.ChangePriority"/>.</summary>
        public byte priority;

        /// <summary>The new due date in UTC (null: none), for <see cref="TaskActionType.ChangeDueDate"/>.</summary>
        public DateTime? dueDate;
    }
}
