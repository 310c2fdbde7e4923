/*
 * Builds the instance and stage parts of the performance dashboard from one read of the process's
 * filtered instances. GetInternal loads the instances that InstanceCriteria admits and picks out
 * the completed ones as (end date, minutes) pairs. It then fills the summary, the per-day trend
 * and the per-stage figures, each only when the field selector asks for it. The stage figures come
 * from the ended step runs of EndedSteps, limited to the instances already loaded. Both
 * constructors only pass their arguments to the base class.
 */
using System;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The instances' part of the performance dashboard: how the process's ended instances ended and how long the completed
    /// ones took (summary and trend per day), and per stage how many instances went through it, how long they spent in it
    /// and how often each of its steps ran.
    /// </summary>
    public class InstancePerformanceServices : PerformanceDashboardServices
    {
        public InstancePerformanceServices(IWebApiContext webApiContext, string performanceDashboardFields, string filter, int? limit)
            : base(webApiContext, performanceDashboardFields, filter, limit)
        {
        }

        public InstancePerformanceServices(IEntityContext appContext, ObnevioIdentity currentUser, string performanceDashboardFields, string filter, int? limit)
            : base(appContext, currentUser, performanceDashboardFields, filter, limit)
        {
        }

        protected override PerformanceDashboardDC GetInternal(int bpid, string taskSortBy, bool useCache = false)
        {
            var result = new PerformanceDashboardDC();
            // The query runs once and its rows are kept in memory; start_date.Value and
            // end_date.Value cannot fail, because InstanceCriteria admits only rows with both
            // dates set.
            var instances = new InstanceQueryObject().GetQuery(InstanceCriteria(bpid), _WebApiContext.AppContext)
                .Select(i => new { i.bp_instance_id, i.status, start = i.start_date.Value, end = i.end_date.Value }).ToList();
            // Each completed instance becomes (end date, minutes from start to end), the pair
            // Trend groups by day; Minutes leaves weekends out when the filter's IncludeWeekends
            // is false, otherwise Friday 10:00 to Monday 10:00 gives 4320 minutes.
            var completed = instances.Where(i => i.status == (int)MainInstanceStatus.Completed)
                .Select(i => Tuple.Create(i.end, Minutes(i.start, i.end))).ToList();

            // An unselected part is left unset on the result.
            if (_FieldSelector.IsSelected(() => result.InstanceSummary))
            {
                // TotalCount counts every instance that passed the filter, however it ended;
                // CycleTime averages the completed instances only and is null when there are none,
                // since Average throws on an empty sequence.
                result.InstanceSummary = new PerformanceSummaryDC
                {
                    TotalCount = instances.Count,
                    CompletedCount = completed.Count,
                    CanceledCount = instances.Count(i => i.status == (int)MainInstanceStatus.TermCancel),
                    TerminatedCount = instances.Count(i => i.status == (int)MainInstanceStatus.Terminated),
                    CycleTime = completed.Any() ? completed.Average(c => c.Item2) : (double?)null
                };
            }

            if (_FieldSelector.IsSelected(() => result.TrendMetrics))
            {
                result.TrendMetrics = Trend(completed);
            }

            if (_FieldSelector.IsSelected(() => result.StageMetrics))
            {
                // Limits the step runs to the same instances the summary counted; Entity Framework
                // turns Contains on this list into an IN clause.
                var ids = instances.Select(i => i.bp_instance_id).ToList();
                // Runs of steps that belong to no stage are dropped; a run's start is its start
                // date or, lacking one, the task's first assignment, and finish_date.Value is safe
                // because EndedSteps requires it.
                var runs = EndedSteps(bpid).Where(h => h.cf_bp_steps.cf_bp_milestones != null && ids.Contains(h.cf_bp_worker_instances.bp_instance_id))
                    .Select(h => new
                    {
                        instance = h.cf_bp_worker_instances.bp_instance_id, stage = h.cf_bp_steps.cf_bp_milestones.milestone_id,
                        stageName = h.cf_bp_steps.cf_bp_milestones.name, order = h.cf_bp_steps.cf_bp_milestones.m_order,
                        h.step_id, step = h.cf_bp_steps.name, type = h.cf_bp_steps.step_type, start = h.start_date ?? h.task_first_assigned_date, end = h.finish_date.Value
                    }).ToList();
                result.StageMetrics = new StageMetricDCList();
                // Stages are ordered by canvas order, then name; within a stage, steps are ordered
                // by how often they ran, most first, then name.
                result.StageMetrics.AddRange(runs.GroupBy(r => new { r.stage, r.stageName, r.order }).OrderBy(g => g.Key.order).ThenBy(g => g.Key.stageName)
                    .Select(g =>
                    {
                        var steps = new TaskMetricDCList();
                        // A run without a step id is counted under StepId 0.
                        steps.AddRange(g.GroupBy(r => new { r.step_id, r.step, r.type }).OrderByDescending(s => s.Count()).ThenBy(s => s.Key.step)
                            .Select(s => new TaskMetricDC { StepId = s.Key.step_id ?? 0, Name = s.Key.step, Type = s.Key.type, TotalCount = s.Count() }));
                        // TotalCount counts distinct instances, not runs; CycleTime adds up each
                        // instance's minutes across its runs in the stage and averages over
                        // instances, so runs of 30 and 10 minutes for one instance and 20 for
                        // another give (40 + 20) / 2 = 30.
                        return new StageMetricDC
                        {
                            StageId = g.Key.stage, Name = g.Key.stageName, CanvasOrder = g.Key.order,
                            TotalCount = g.Select(r => r.instance).Distinct().Count(),
                            CycleTime = g.GroupBy(r => r.instance).Average(i => i.Sum(r => Minutes(r.start, r.end))),
                            StepsOccurrenceSummary = steps
                        };
                    }));
            }
            return result;
        }
    }
}
