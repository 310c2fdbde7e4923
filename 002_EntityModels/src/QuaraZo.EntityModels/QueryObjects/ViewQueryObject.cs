using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using QuaraZo.CommonUtils;

namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>
    /// A query object whose listings filter, sort by a key and then by a second one, and take a page.
    /// </summary>
    public abstract class ViewQueryObject<TDomainObject> : QueryObject<TDomainObject> where TDomainObject : class, IAggregateRoot
    {
        /// <summary>How many rows meet the filter.</summary>
        public int DoQueryForCounts(Expression<Func<TDomainObject, bool>> where, IEntityContext entityContext = null)
        {
            return Filtered(where, entityContext).Count();
        }

        protected IQueryable<TDomainObject> Filtered(Expression<Func<TDomainObject, bool>> where, IEntityContext entityContext)
        {
            return where == null ? GetQuery(entityContext) : GetQuery(where, entityContext);
        }

        protected static IQueryable<TDomainObject> Include(IQueryable<TDomainObject> query, IEnumerable<string> paths)
        {
            if (paths != null)
            {
                foreach (string path in paths)
                {
                    query = query.Include(path);
                }
            }
            return query;
        }

        /// <summary>The rows that meet the filter, sorted by the key and then by the second key, the given page of them.</summary>
        protected IEnumerable<TDomainObject> Page<TSort, TThenSort>(Expression<Func<TDomainObject, bool>> where,
            Expression<Func<TDomainObject, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<TDomainObject, TThenSort>> thenExpression, SortDirection thenDirection,
            int? maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext)
        {
            IQueryable<TDomainObject> query = Include(Filtered(where, entityContext), eagerLoadingEntities);
            IOrderedQueryable<TDomainObject> sorted = sortDirection == SortDirection.ASC ? query.OrderBy(sortExpression) : query.OrderByDescending(sortExpression);
            if (thenExpression != null)
            {
                sorted = thenDirection == SortDirection.ASC ? sorted.ThenBy(thenExpression) : sorted.ThenByDescending(thenExpression);
            }
            query = sorted.Skip(startRowIndex);
            if (maximumRows.HasValue && maximumRows.Value >= 0)
            {
                query = query.Take(maximumRows.Value);
            }
            return query.ToList();
        }

        /// <summary>
        /// Rows already read, sorted by the key and then by the second key (when one is given), the given page of
        /// them; for listings whose sort keys are worked out per user after reading (e.g. favorites).
        /// </summary>
        protected static IEnumerable<T> PageInMemory<T, TSort, TThenSort>(IEnumerable<T> rows,
            Expression<Func<T, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<T, TThenSort>> thenExpression, SortDirection thenDirection, int maximumRows, int startRowIndex)
        {
            var sortKey = sortExpression.Compile();
            IOrderedEnumerable<T> sorted = sortDirection == SortDirection.ASC ? rows.OrderBy(sortKey) : rows.OrderByDescending(sortKey);
            if (thenExpression != null)
            {
                var thenKey = thenExpression.Compile();
                sorted = thenDirection == SortDirection.ASC ? sorted.ThenBy(thenKey) : sorted.ThenByDescending(thenKey);
            }
            IEnumerable<T> page = sorted.Skip(startRowIndex);
            return (maximumRows >= 0 ? page.Take(maximumRows) : page).ToList();
        }
    }

    /// <summary>Queries the main instances of business processes.</summary>
    public class InstanceQueryObject : ViewQueryObject<cf_bp_main_instances>
    {
        public cf_bp_main_instances DoViewQueryByKey(int keyValue, InstancePreLoadingComponents eagerLoadingMode = null,
            Expression<Func<cf_bp_main_instances, bool>> where = null, IEntityContext entityContext = null)
        {
            return QueryByKey("bp_instance_id", keyValue, null, where, entityContext);
        }

        public IEnumerable<cf_bp_main_instances> DoViewQuery<TSort, TThenSort>(Expression<Func<cf_bp_main_instances, bool>> where,
            Expression<Func<cf_bp_main_instances, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<cf_bp_main_instances, TThenSort>> thenExpression, SortDirection thenDirection,
            int maximumRows, int startRowIndex, InstancePreLoadingComponents eagerLoadingMode, IEntityContext entityContext = null)
        {
            return Page(where, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex, null, entityContext);
        }

        public IEnumerable<cf_bp_main_instances> DoViewQuery<TSort, TThenSort>(Expression<Func<cf_bp_main_instances, bool>> where,
            Expression<Func<cf_bp_main_instances, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<cf_bp_main_instances, TThenSort>> thenExpression, SortDirection thenDirection,
            List<string> eagerLoadingStrings, IEntityContext entityContext = null)
        {
            return Page(where, sortExpression, sortDirection, thenExpression, thenDirection, null, 0, eagerLoadingStrings, entityContext);
        }
    }

    /// <summary>Queries the submissions.</summary>
    public class SubmissionQueryObject : ViewQueryObject<cf_submissions>
    {
        public IEnumerable<cf_submissions> DoViewQuery<TSort, TThenSort>(Expression<Func<cf_submissions, bool>> where,
            Expression<Func<cf_submissions, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<cf_submissions, TThenSort>> thenExpression, SortDirection thenDirection,
            int maximumRows, int startRowIndex, InstancePreLoadingComponents eagerLoadingMode, IEntityContext entityContext = null)
        {
            return Page(where, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex, null, entityContext);
        }
    }

    /// <summary>Queries the tasks (worker instances to resume).</summary>
    public class WorkerResumeQueryObject : ViewQueryObject<cf_bp_worker_instnc_to_resume>
    {
        public IEnumerable<cf_bp_worker_instnc_to_resume> DoViewQuery<TSort, TThenSort>(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where,
            Expression<Func<cf_bp_worker_instnc_to_resume, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<cf_bp_worker_instnc_to_resume, TThenSort>> thenExpression, SortDirection thenDirection,
            int maximumRows, int startRowIndex, InstancePreLoadingComponents eagerLoadingMode, IEntityContext entityContext = null)
        {
            return Page(where, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex, null, entityContext);
        }

        /// <summary>The tasks that meet the filter, sorted, the given page of them, with the named navigations loaded.</summary>
        public IEnumerable<cf_bp_worker_instnc_to_resume> DoViewQuery<TSort, TThenSort>(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where,
            Expression<Func<cf_bp_worker_instnc_to_resume, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<cf_bp_worker_instnc_to_resume, TThenSort>> thenExpression, SortDirection thenDirection,
            int maximumRows, int startRowIndex, IEnumerable<string> eagerLoadingEntities, IEntityContext entityContext = null)
        {
            return Page(where, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex, eagerLoadingEntities, entityContext);
        }

        /// <summary>
        /// Per task owner, the owned tasks that meet the filter: how many are on time, due within 24 hours and overdue;
        /// sorted by <paramref name="sortBy"/> ("overdue", "ontime", "duewithin24hours", else all tasks), most first.
        /// </summary>
        public IEnumerable<cf_v_operational_approver_totals> DoQueryForUserTotals(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where,
            string sortBy, IEntityContext entityContext)
        {
            var rows = Filtered(where, entityContext).Where(r => r.owner_snapshot_id != null)
                .Select(r => new { r.task_owner_snapshot, r.status, r.due_date }).ToList();
            return SortTotals(rows.GroupBy(r => r.task_owner_snapshot.sid).Select(g =>
            {
                var owner = g.Select(r => r.task_owner_snapshot).OrderByDescending(s => s.id).First();
                return Totals(owner.user_id ?? owner.id, owner.GetDisplayName(), false, owner, g.Select(r => Tuple.Create(r.status, r.due_date)));
            }), sortBy);
        }

        /// <summary>
        /// Per team, the team's tasks that meet the filter: how many are on time, due within 24 hours and overdue;
        /// sorted by <paramref name="sortBy"/> ("overdue", "ontime", "duewithin24hours", else all tasks), most first.
        /// </summary>
        public IEnumerable<cf_v_operational_approver_totals> DoQueryForTeamTotals(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where,
            string sortBy, IEntityContext entityContext)
        {
            var rows = Filtered(where, entityContext).Where(r => r.team_id != null)
                .Select(r => new { team_id = r.team_id.Value, r.team.name, r.team.is_deleted, r.status, r.due_date }).ToList();
            return SortTotals(rows.GroupBy(r => new { r.team_id, r.name, r.is_deleted })
                .Select(g => Totals(g.Key.team_id, g.Key.name, g.Key.is_deleted, null, g.Select(r => Tuple.Create(r.status, r.due_date)))), sortBy);
        }

        /// <summary>The tasks that meet the filter with their worker instance, its step and its main instance, for the running-task totals.</summary>
        public IQueryable<cf_bp_worker_instnc_to_resume> DoQueryForRunningTask(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where, IEntityContext entityContext)
        {
            return Include(Filtered(where, entityContext), new[] { "cf_bp_worker_instances.cf_bp_steps" });
        }

        /// <summary>
        /// Per step, the tasks that meet the filter: how many there are, how many are on time, due within 24 hours,
        /// overdue and likely overdue (the overdue ones included), with the step's name and milestone (stage);
        /// ordered by the step's name. With <paramref name="excludeWeekends"/> the time a task has used is counted on weekdays only.
        /// </summary>
        public IEnumerable<cf_v_operational_tasks> DoQueryForTasksTotals(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where,
            bool excludeWeekends, IEntityContext entityContext)
        {
            var now = DateTime.UtcNow;
            var rows = Filtered(where, entityContext)
                .Select(r => new { r.step_id, r.cf_bp_worker_instances.cf_bp_steps.name, stage = r.cf_bp_worker_instances.cf_bp_steps.cf_bp_milestones.name, r.status, r.date_created, r.due_date })
                .ToList();
            return rows.GroupBy(r => new { r.step_id, r.name, r.stage }).OrderBy(g => g.Key.name).ThenBy(g => g.Key.step_id)
                .Select(g =>
                {
                    var tasks = g.Select(r => Tuple.Create(r.status, r.due_date)).ToList();
                    var totals = Totals(g.Key.step_id, g.Key.name, false, null, tasks);
                    return new cf_v_operational_tasks
                    {
                        id = g.Key.step_id,
                        stepId = g.Key.step_id,
                        taskName = g.Key.name,
                        stage = g.Key.stage,
                        total = tasks.Count,
                        onTime = totals.onTime ?? 0,
                        dueIn24Hrs = totals.dueWithin24Hours ?? 0,
                        overdue = totals.overdue ?? 0,
                        likelyOverdue = g.Count(r => LikelyOverdueShare(r.status, r.date_created, r.due_date, now, excludeWeekends) >= 50)
                    };
                }).ToList();
        }

        /// <summary>
        /// The tasks that meet the filter and are likely to be overdue: more than half of the time between their creation
        /// and their due date is used (the overdue ones included). Each row is one task (total 1) with the share of its
        /// time used, in percent, as likelyOverdue. With <paramref name="excludeWeekends"/> the time is counted on weekdays only.
        /// </summary>
        public IQueryable<TaskOverdueStatus> DoQueryForTaskLikelyOverdueTotals(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where,
            bool excludeWeekends, IEntityContext entityContext)
        {
            var now = DateTime.UtcNow;
            return Include(Filtered(where, entityContext), new[] { "cf_bp_worker_instances.cf_bp_main_instances", "cf_bp_instance_approvers" })
                .Where(r => r.due_date != null).ToList()
                .Select(r => new TaskOverdueStatus
                {
                    resume = r,
                    taskName = r.step_name,
                    instanceName = r.cf_bp_worker_instances.cf_bp_main_instances.title,
                    instanceId = r.cf_bp_worker_instances.bp_instance_id,
                    stepId = r.step_id,
                    total = 1,
                    likelyOverdue = LikelyOverdueShare(r.status, r.date_created, r.due_date, now, excludeWeekends)
                })
                .Where(t => t.likelyOverdue >= 50)
                .ToList().AsQueryable();
        }

        /// <summary>The share, in percent, of the time between the task's creation and its due date that is used by now (100 when past due).</summary>
        private static int LikelyOverdueShare(WorkerInstanceToResumeStatus status, DateTime? created, DateTime? due, DateTime now, bool excludeWeekends)
        {
            if (status == WorkerInstanceToResumeStatus.PAST_DUE || (due.HasValue && due.Value < now))
            {
                return 100;
            }
            if (!created.HasValue || !due.HasValue || due.Value <= created.Value)
            {
                return 0;
            }
            double allowed = excludeWeekends ? DateTimeHelper.DateDiffExcludingWeekends(created.Value, due.Value) : (due.Value - created.Value).TotalMinutes;
            double used = excludeWeekends ? DateTimeHelper.DateDiffExcludingWeekends(created.Value, now) : (now - created.Value).TotalMinutes;
            return allowed <= 0 ? 100 : (int)Math.Min(100, used * 100 / allowed);
        }

        /// <summary>The totals of one owner or team: a task is overdue when past due (by status or date), else due within 24 hours, else on time.</summary>
        private static cf_v_operational_approver_totals Totals(int id, string name, bool isDeleted, cf_user_snapshot snapshot,
            IEnumerable<Tuple<WorkerInstanceToResumeStatus, DateTime?>> tasks)
        {
            var now = DateTime.UtcNow;
            int overdue = 0, dueSoon = 0, onTime = 0;
            foreach (var task in tasks)
            {
                if (task.Item1 == WorkerInstanceToResumeStatus.PAST_DUE || (task.Item2.HasValue && task.Item2.Value < now))
                {
                    overdue++;
                }
                else if (task.Item2.HasValue && task.Item2.Value <= now.AddHours(24))
                {
                    dueSoon++;
                }
                else
                {
                    onTime++;
                }
            }
            return new cf_v_operational_approver_totals { id = id, name = name, isDeleted = isDeleted, userSnapshot = snapshot, overdue = overdue, dueWithin24Hours = dueSoon, onTime = onTime };
        }

        private static List<cf_v_operational_approver_totals> SortTotals(IEnumerable<cf_v_operational_approver_totals> totals, string sortBy)
        {
            Func<cf_v_operational_approver_totals, int> key;
            switch ((sortBy ?? "").ToLowerInvariant())
            {
                case "overdue": key = t => t.overdue ?? 0; break;
                case "ontime": key = t => t.onTime ?? 0; break;
                case "duewithin24hours": key = t => t.dueWithin24Hours ?? 0; break;
                default: key = t => (t.overdue ?? 0) + (t.onTime ?? 0) + (t.dueWithin24Hours ?? 0); break;
            }
            return totals.OrderByDescending(key).ThenBy(t => t.name).ToList();
        }
    }

    /// <summary>Queries the teams.</summary>
    public class TeamQueryObject : ViewQueryObject<team>
    {
        public IEnumerable<team> DoViewQuery<TSort>(Expression<Func<team, bool>> where,
            Expression<Func<team, TSort>> sortExpression, SortDirection sortDirection,
            int maximumRows, int startRowIndex, TeamPreLoadingComponents eagerLoadingMode, IEntityContext entityContext = null)
        {
            return Page<TSort, int>(where, sortExpression, sortDirection, null, SortDirection.ASC, maximumRows, startRowIndex,
                GetEagerLoadingEntities(eagerLoadingMode), entityContext);
        }

        private static IEnumerable<string> GetEagerLoadingEntities(TeamPreLoadingComponents eagerLoadingMode)
        {
            if (eagerLoadingMode == null || eagerLoadingMode.Components == null)
            {
                return null;
            }
            return eagerLoadingMode.Components.Select(c => c == TeamComponents.TeamMember ? "team_member.team_role" : "team_member.cf_users").Distinct();
        }
    }

    /// <summary>Queries the users, and the users as their snapshots recorded them.</summary>
    public class UserQueryObject : ViewQueryObject<cf_users>
    {
        public IEnumerable<cf_users> DoViewQuery<TSort, TThenSort>(Expression<Func<cf_users, bool>> where,
            Expression<Func<cf_users, TSort>> sortExpression, SortDirection sortDirection,
            Expression<Func<cf_users, TThenSort>> thenExpression, SortDirection thenDirection,
            int maximumRows, int startRowIndex, InstancePreLoadingComponents eagerLoadingMode, IEntityContext entityContext = null)
        {
            return Page(where, sortExpression, sortDirection, thenExpression, thenDirection, maximumRows, startRowIndex, null, entityContext);
        }

        /// <summary>
        /// The snapshots that meet the filter; with <paramref name="latestOnly"/>, only the newest snapshot of
        /// each user (by security identifier).
        /// </summary>
        public IEnumerable<cf_user_snapshot> DoQueryOnSnapshot(Expression<Func<cf_user_snapshot, bool>> where, bool latestOnly, IEntityContext entityContext)
        {
            IQueryable<cf_user_snapshot> snapshots = entityContext.GetPersistenceContext().cf_user_snapshot.Where(where);
            if (latestOnly)
            {
                snapshots = snapshots.GroupBy(s => s.sid).Select(g => g.OrderByDescending(s => s.id).FirstOrDefault());
            }
            return snapshots.ToList();
        }
    }
}
