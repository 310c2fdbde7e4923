using System;

namespace E_Forms.Models.ViewModels.Form
{
    [Flags]// used to pass a mask to api/forms/idList/*
    public enum TaskType
    {
        /// <summary>
        /// Each member is a single bit so masks combine, e.g. Pending | Overdue = 5.
        /// </summary>
        Pending = 0x0001,
        Completed =0x02,
        Overdue = 0x04
    }
}
