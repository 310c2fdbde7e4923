using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>Queries the worker instance history (the steps instances went through, with their submissions).</summary>
    public class WorkerHistoryQueryObject : ViewQueryObject<cf_bp_worker_instance_history>
    {
        /// <summary>
        /// The history rows that meet the filter, sorted by the key and then by the second key, the given page of them
        /// (all from <paramref name="startRowIndex"/> on when <paramref name="maximumRows"/> is negative), with the named
        /// navigations loaded.
        /// </summary>
        public IEnumerable<cf_bp_worker_instance_history> DoQueryWithSorting<TSort, TThenSort>(Expression<Func<cf_bp_worker_instance_history, bool>> where,
            Expression<Func<cf_bp_worker_instance_history, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<cf_bp_worker_instance_history, TThenSort>> thenExpression, SortDirection thenDirection,
            int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext)
        {
            return Page(where, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex, eagerLoadingEntities, entityContext);
        }
    }

    /// <summary>Queries the worker instances (where running instances are now).</summary>
    public class WorkerInstanceQueryObject : ViewQueryObject<cf_bp_worker_instances>
    {
        /// <summary>
        /// Per milestone of the steps where the worker instances that meet the filter are now: how many instances are
        /// there, and the seconds they have spent there so far, summed.
        /// </summary>
        public IEnumerable<cf_v_milestone_totals> DoMilestoneTotalsQuery(Expression<Func<cf_bp_worker_instances, bool>> where, IEntityContext entityContext)
        {
            var now = DateTime.UtcNow;
            var rows = Filtered(where, entityContext).Where(w => w.cf_bp_steps.cf_bp_milestones != null)
                .Select(w => new { w.cf_bp_steps.cf_bp_milestones.milestone_id, w.cf_bp_steps.cf_bp_milestones.name, w.cf_bp_steps.cf_bp_milestones.m_order, w.bp_instance_id, w.update_date })
                .ToList();
            return rows.GroupBy(r => new { r.milestone_id, r.name, r.m_order }).OrderBy(g => g.Key.m_order)
                .Select(g => new cf_v_milestone_totals
                {
                    id = g.Key.milestone_id,
                    name = g.Key.name,
                    total = g.Select(r => r.bp_instance_id).Distinct().Count(),
                    cycleTime = g.Where(r => r.update_date.HasValue).Sum(r => (now - r.update_date.Value).TotalSeconds)
                }).ToList();
        }
    }

    /// <summary>Queries the worker instance history for the operational dashboard.</summary>
    public class WorkerInstanceHistoryQueryObject : ViewQueryObject<cf_bp_worker_instance_history>
    {
        /// <summary>
        /// Per milestone of the steps in the history rows that meet the filter: how many instances went through it,
        /// and the seconds the finished steps took, summed.
        /// </summary>
        public IEnumerable<cf_v_milestone_totals> DoMilestoneHistoryTotalsQuery(Expression<Func<cf_bp_worker_instance_history, bool>> where, IEntityContext entityContext)
        {
            var rows = Filtered(where, entityContext).Where(h => h.cf_bp_steps.cf_bp_milestones != null)
                .Select(h => new { h.cf_bp_steps.cf_bp_milestones.milestone_id, h.cf_bp_steps.cf_bp_milestones.name, h.cf_bp_steps.cf_bp_milestones.m_order, h.cf_bp_worker_instances.bp_instance_id, h.start_date, h.finish_date })
                .ToList();
            return rows.GroupBy(r => new { r.milestone_id, r.name, r.m_order }).OrderBy(g => g.Key.m_order)
                .Select(g => new cf_v_milestone_totals
                {
                    id = g.Key.milestone_id,
                    name = g.Key.name,
                    total = g.Select(r => r.bp_instance_id).Distinct().Count(),
                    cycleTime = g.Where(r => r.start_date.HasValue && r.finish_date.HasValue).Sum(r => (r.finish_date.Value - r.start_date.Value).TotalSeconds)
                }).ToList();
        }
    }
}
