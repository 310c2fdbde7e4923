/*
 * Turns a process's task reminder rows into the contract list the routing objects return, leaving
 * out rows marked deleted.
 */
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// The task reminders of a process, as the routing objects list them.
    /// </summary>
    public class TaskReminderService
    {
        public TaskReminderDCList GetNotDeleted(IWebApiContext webApiContext, IEnumerable<cf_bp_task_reminders> taskReminderList)
        {
            // A null input gives null, not an empty list; input holding only deleted reminders
            // gives an empty list instead.
            if (taskReminderList == null)
            {
                return null;
            }

            TaskReminderDCList dcs = new TaskReminderDCList();
            foreach (cf_bp_task_reminders reminder in taskReminderList.Where(r => !r.is_deleted))
            {
                // Only the reminder's id and its process id are carried over.
                dcs.Add(new TaskReminderDC() { Id = reminder.reminder_id, ProcessId = reminder.process_id });
            }
            return dcs;
        }
    }
}
