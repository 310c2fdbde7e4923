namespace QuaraZo.EntityModels
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;

    /// <summary>
    /// A pending reminder of an instance's task (the timer that sends a task reminder of cf_bp_task_reminders): the
    /// main instance and the task (worker instance) it reminds of.
    /// </summary>
    [Table("task_reminder_timers")]
    public partial class task_reminder_timers : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int main_instance_id { get; set; }
        public int worker_instance_id { get; set; }

        /// <summary>Removes the reminder timers of the instances (saved with the next commit).</summary>
        public static void DeleteTriggerByMainInstanceId(IEntityContext appContext, List<int> mainInstanceIds)
        {
            var timers = appContext.GetPersistenceContext().task_reminder_timers;
            timers.RemoveRange(timers.Where(t => mainInstanceIds.Contains(t.main_instance_id)).ToList());
        }
    }
}
