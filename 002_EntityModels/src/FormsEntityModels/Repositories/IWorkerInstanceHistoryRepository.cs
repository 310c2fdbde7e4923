/*
 * History repository contract for worker instances: every entry or the last entry of one worker
 * instance, the first or last entry within a milestone of a main instance, and user performance
 * metrics.
 */
using System.Collections.Generic;
using System;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IWorkerInstanceHistoryRepository : IEntityRepository<cf_bp_worker_instance_history>, IDisposable
    {
        IEnumerable<cf_bp_worker_instance_history> GetHistoriesByBPWorkerInstance(cf_bp_worker_instances workerInstance);

        cf_bp_worker_instance_history GetLastHistoryByBPWorkerInstance(cf_bp_worker_instances workerInstance);

        cf_bp_worker_instance_history GetFirstHistoryInMilestone(int mainInstanceId, int milestoneId);

        cf_bp_worker_instance_history GetLastHistoryInMilestone(int mainInstanceId, int milestoneId);

        /// <summary>
        /// Every date bound is nullable, and four UserMetricsParameter arguments carry sorting,
        /// weekend skipping, retrieval and ordering choices.
        /// </summary>
        IEnumerable<cf_v_user_performance> GetUserPerformanceMetrics(int step_id, int limit, int bpid, UserMetricsParameter sortingOrder, UserMetricsParameter skipWeekend, UserMetricsParameter retrieveType, UserMetricsParameter OrderType, DateTime? startDateFrom, DateTime? startDateTo, DateTime? endDateFrom, DateTime? endDateTo, double timeZoneOffset);
    }
}
