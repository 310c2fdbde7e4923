using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_timers
    {
        /// <summary>Removes every timer of the processes (saved with the next commit).</summary>
        public static void DeleteTriggerByProcessId(IEntityContext appContext, List<int> processIds)
        {
            var timers = appContext.GetPersistenceContext().cf_timers;
            timers.RemoveRange(timers.Where(t => processIds.Contains(t.process_id)).ToList());
        }

        /// <summary>Removes the timers of the instances, other than the start timers (saved with the next commit).</summary>
        public static void DeleteNonStartTriggerByMainInstanceId(IEntityContext appContext, List<int> mainInstanceIds)
        {
            var timers = appContext.GetPersistenceContext().cf_timers;
            timers.RemoveRange(timers.Where(t => mainInstanceIds.Contains(t.main_instance_id) && t.trigger_type != "StartTimer").ToList());
        }

        /// <summary>Adds the timer (saved with the next commit).</summary>
        public void AddTrigger(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_timers.Add(this);
        }
    }
}
