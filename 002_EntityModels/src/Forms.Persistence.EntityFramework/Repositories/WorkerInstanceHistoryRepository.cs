using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The history of the worker instances (each step an instance went through), and the users' performance on steps.
    /// </summary>
    public class WorkerInstanceHistoryRepository : BaseRepository<cf_bp_worker_instance_history>, IWorkerInstanceHistoryRepository
    {
        public WorkerInstanceHistoryRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>The history of the worker instance, oldest first.</summary>
        public IEnumerable<cf_bp_worker_instance_history> GetHistoriesByBPWorkerInstance(cf_bp_worker_instances workerInstance)
        {
            return All.Where(h => h.instance_id == workerInstance.instance_id).OrderBy(h => h.history_id).ToList();
        }

        public cf_bp_worker_instance_history GetLastHistoryByBPWorkerInstance(cf_bp_worker_instances workerInstance)
        {
            return All.Where(h => h.instance_id == workerInstance.instance_id).OrderByDescending(h => h.history_id).FirstOrDefault();
        }

        /// <summary>The history of the main instance's steps that lie in the milestone.</summary>
        private IQueryable<cf_bp_worker_instance_history> InMilestone(int mainInstanceId, int milestoneId)
        {
            return All.Where(h => h.cf_bp_worker_instances.bp_instance_id == mainInstanceId && h.cf_bp_steps.cf_bp_milestones.milestone_id == milestoneId);
        }

        /// <summary>The step of the main instance that entered the milestone first.</summary>
        public cf_bp_worker_instance_history GetFirstHistoryInMilestone(int mainInstanceId, int milestoneId)
        {
            return InMilestone(mainInstanceId, milestoneId).OrderBy(h => h.start_date).ThenBy(h => h.history_id).FirstOrDefault();
        }

        /// <summary>The step of the main instance that was last in the milestone.</summary>
        public cf_bp_worker_instance_history GetLastHistoryInMilestone(int mainInstanceId, int milestoneId)
        {
            return InMilestone(mainInstanceId, milestoneId).OrderByDescending(h => h.start_date).ThenByDescending(h => h.history_id).FirstOrDefault();
        }

        /// <summary>
        /// The users' performance on a step of the business process (on all its steps when <paramref name="step_id"/> is 0):
        /// tasks started and finished within the given ranges (in the user's time zone, <paramref name="timeZoneOffset"/>
        /// hours from UTC), completed or still in progress, ordered by how long they took (weekends left out or not)
        /// or by how many there were, and at most <paramref name="limit"/> users.
        /// </summary>
        public IEnumerable<cf_v_user_performance> GetUserPerformanceMetrics(int step_id, int limit, int bpid, UserMetricsParameter sortingOrder, UserMetricsParameter skipWeekend, UserMetricsParameter retrieveType, UserMetricsParameter OrderType, DateTime? startDateFrom, DateTime? startDateTo, DateTime? endDateFrom, DateTime? endDateTo, double timeZoneOffset)
        {
            Func<DateTime?, DateTime?> utc = d => d.HasValue ? d.Value.AddHours(-timeZoneOffset) : (DateTime?)null;
            DateTime? startFrom = utc(startDateFrom), startTo = utc(startDateTo), endFrom = utc(endDateFrom), endTo = utc(endDateTo);

            var rows = Context.cf_v_user_performance.Where(p => p.bp_id == bpid && (step_id == 0 || p.step_id == step_id)
                && (startFrom == null || p.start_date >= startFrom) && (startTo == null || p.start_date <= startTo)
                && (endFrom == null || p.end_date >= endFrom) && (endTo == null || p.end_date <= endTo));
            rows = retrieveType == UserMetricsParameter.InProgress ? rows.Where(p => p.end_date == null) : rows.Where(p => p.end_date != null);

            bool excludeWeekends = skipWeekend == UserMetricsParameter.ExcludeWeekends;
            bool descending = sortingOrder == UserMetricsParameter.Descending;
            IOrderedQueryable<cf_v_user_performance> ordered;
            if (OrderType == UserMetricsParameter.ByCount)
            {
                ordered = descending ? rows.OrderByDescending(p => p.task_count) : rows.OrderBy(p => p.task_count);
            }
            else if (excludeWeekends)
            {
                ordered = descending ? rows.OrderByDescending(p => p.avg_duration_excl_weekends) : rows.OrderBy(p => p.avg_duration_excl_weekends);
            }
            else
            {
                ordered = descending ? rows.OrderByDescending(p => p.avg_duration) : rows.OrderBy(p => p.avg_duration);
            }
            return ordered.Take(limit).ToList();
        }
    }
}
