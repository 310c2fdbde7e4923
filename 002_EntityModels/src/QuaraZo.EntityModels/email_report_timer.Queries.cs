/*
 * Keeps one trigger row per report schedule, found by scheduling_id, which holds when the report
 * fires next and when it last fired. Both writers call Commit themselves, so other changes pending
 * in the context are saved with them.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class email_report_timer
    {
        /// <summary>Every scheduled report's trigger, read with its schedule.</summary>
        public static List<email_report_timer> GetAllTimers(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().email_report_timer.Include(t => t.report_email_scheduling).ToList();
        }

        /// <summary>Records when the schedule's report is sent next (adding its trigger when it has none) and saves.</summary>
        public static void SetNextTriggerTime(IEntityContext appContext, int schedulingId, DateTime? nextTriggerTime, DateTime? lastTriggerTime = null)
        {
            var timers = appContext.GetPersistenceContext().email_report_timer;
            email_report_timer timer = timers.FirstOrDefault(t => t.scheduling_id == schedulingId);
            if (timer == null)
            {
                // DbSet.Add returns the entity it was given, so timer now refers to the new
                // tracked row and the assignments below fill it in.
                timer = timers.Add(new email_report_timer { scheduling_id = schedulingId });
            }
            timer.next_trigger_time = nextTriggerTime;
            // A null lastTriggerTime keeps the stored last time, so setting only the next time
            // does not erase the last run.
            if (lastTriggerTime.HasValue)
            {
                timer.last_trigger_time = lastTriggerTime;
            }
            appContext.Commit();
        }

        /// <summary>Deletes the schedule's trigger and saves.</summary>
        public static void RemoveTimerBySchedulingId(IEntityContext appContext, int schedulingId)
        {
            var timers = appContext.GetPersistenceContext().email_report_timer;
            foreach (email_report_timer timer in timers.Where(t => t.scheduling_id == schedulingId).ToList())
            {
                timers.Remove(timer);
            }
            appContext.Commit();
        }
    }
}
