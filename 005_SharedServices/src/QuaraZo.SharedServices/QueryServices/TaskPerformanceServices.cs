/*
 * Builds the task metrics of a process's performance dashboard from its ended steps. Ended
 * user-task steps are loaded once into an in-memory list, each with its ending, end time, duration
 * in minutes and whether it ended after its due date. That list and its completed subset feed each
 * part the field selector asks for: a summary, a trend over completed tasks and two per-step
 * rankings. The per-step groups are built once and shared by both rankings, which are cut to the
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The tasks' part of the performance dashboard: how the process's ended user tasks ended, how many were done on time
    /// or late and how long the completed ones took (summary and trend per day), and the steps whose tasks were most often
    /// late (or, sorted otherwise, took longest), as many as the limit allows.
    /// </summary>
    public class TaskPerformanceServices : PerformanceDashboardServices
    {
        public TaskPerformanceServices(IWebApiContext webApiContext, string performanceDashboardFields, string filter, int? limit)
            : base(webApiContext, performanceDashboardFields, filter, limit)
        {
        }

        public TaskPerformanceServices(IEntityContext appContext, ObnevioIdentity currentUser, string performanceDashboardFields, string filter, int? limit)
            : base(appContext, currentUser, performanceDashboardFields, filter, limit)
        {
        }

        protected override PerformanceDashboardDC GetInternal(int bpid, string taskSortBy, bool useCache = false)
        {
            var result = new TaskPerformanceDC();
            // ToList loads the rows so that TaskEnd and Minutes run in memory on each one. A task
            // counts as late only when it has a due date and ended after it, so a task with no due
            // date counts as on time. When the filter asks for Completed items, any task not
            // ending as "complete" is dropped, so the other ending counts in the summary are then
            // zero.
            var tasks = EndedSteps(bpid).Where(h => h.cf_bp_steps.step_type == "userTask")
                .Select(h => new { step_id = h.step_id.Value, h.cf_bp_steps.name, h.status, start = h.task_first_assigned_date, end = h.finish_date.Value, h.due_date })
                .ToList()
                .Select(t => new { t.step_id, t.name, ended = TaskEnd(t.status), t.end, minutes = Minutes(t.start, t.end), late = t.due_date != null && t.end > t.due_date })
                .Where(t => _Filter.ItemStatus != MetricStatus.Completed || t.ended == "complete")
                .ToList();
            var completed = tasks.Where(t => t.ended == "complete").ToList();

            if (_FieldSelector.IsSelected(() => result.TaskSummary))
            {
                // TotalOnTime plus TotalOverdue always equals CompletedCount. CycleTime stays null
                // when nothing completed, because Average throws on an empty sequence.
                result.TaskSummary = new PerformanceSummaryDC
                {
                    TotalCount = tasks.Count,
                    CompletedCount = completed.Count,
                    CanceledCount = tasks.Count(t => t.ended == "cancel"),
                    TerminatedCount = tasks.Count(t => t.ended == "terminat"),
                    SkippedCount = tasks.Count(t => t.ended == "skip"),
                    TotalOnTime = completed.Count(t => !t.late),
                    TotalOverdue = completed.Count(t => t.late),
                    CycleTime = completed.Any() ? completed.Average(t => t.minutes) : (double?)null
                };
            }

            if (_FieldSelector.IsSelected(() => result.TrendMetrics))
            {
                result.TrendMetrics = Trend(completed.Select(t => Tuple.Create(t.end, t.minutes)));
            }

            // Only completed tasks are grouped, so a step with no completed task is left out of
            // both rankings. Each group holds at least one task, so Average never meets an empty
            // group.
            var perStep = completed.GroupBy(t => new { t.step_id, t.name }).Select(g => new TaskMetricDC
            {
                StepId = g.Key.step_id, Name = g.Key.name, TotalCount = g.Count(), TotalOnTime = g.Count(t => !t.late),
                TotalOverdue = g.Count(t => t.late), CycleTime = g.Average(t => t.minutes)
            }).ToList();
            if (_FieldSelector.IsSelected(() => result.TaskDueDateMetrics))
            {
                // Any sort value other than "overdue" (case-insensitive), null included, ranks the
                // steps by on-time count.
                result.TaskDueDateMetrics = Top(string.Equals(taskSortBy, "overdue", StringComparison.OrdinalIgnoreCase)
                    ? perStep.OrderByDescending(s => s.TotalOverdue) : perStep.OrderByDescending(s => s.TotalOnTime));
            }
            if (_FieldSelector.IsSelected(() => result.TaskLengthMetrics))
            {
                result.TaskLengthMetrics = Top(perStep.OrderByDescending(s => s.CycleTime));
            }
            return result;
        }

        private TaskMetricDCList Top(IOrderedEnumerable<TaskMetricDC> steps)
        {
            var list = new TaskMetricDCList();
            // Name breaks ties in the primary order. For example, with a limit of 3 and overdue
            // counts A=5, C=2, B=2, D=1, the result is A, B, C. A null limit keeps every step.
            list.AddRange(steps.ThenBy(s => s.Name).Take(_Limit ?? int.MaxValue));
            return list;
        }
    }
}
