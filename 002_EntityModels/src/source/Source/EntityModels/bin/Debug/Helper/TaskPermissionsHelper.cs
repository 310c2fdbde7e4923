/*
 * Builds LINQ expression predicates that decide, for a user sid, whether a worker instance may be
 * viewed or claimed. The predicates stay as expression trees, so a query provider can translate
 * them. The Has* methods compile them to test a single object in memory. A nested utility joins
 * two predicates into one lambda by rebinding the second lambda's parameter to the first's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Helper
{
    public class TaskPermissionsHelper
    {
        /// <summary>
        /// Viewing is allowed through team membership or through the approver rule, joined with OR.
        /// </summary>
        public Expression<Func<cf_bp_worker_instnc_to_resume, bool>> GenerateViewingRightFunction(string sid)
        {
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> approverRight = GenerateApproverRightFunction(sid);

            // The member must still be active, meaning leave_date is null. If the team has the
            // HideUninvolvedTasks flag set, the member also needs the ViewTask admin right.
            // Without that flag, any active member passes.
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> teamRight = wr => wr.team != null
                && wr.team.team_member.Any(m => m.leave_date == null
                    && m.cf_users.sid == sid
                    && (!wr.team.settings.HasFlag(TeamSettings.HideUninvolvedTasks) || m.admin_rights.HasFlag(TeamAdminRights.ViewTask)));

            return ExtraUtility.EMOr(teamRight, approverRight);
        }

        public Expression<Func<cf_bp_worker_instnc_to_resume, bool>> GenerateApproverRightFunction(string sid)
        {
            // An approver with a snapshot matches by sid alone. An approver without a snapshot
            // instead needs a team in which the user is an active member with PerformTask.
            return wr => wr.cf_bp_instance_approvers.Any(a =>
                (a.cf_user_snapshot != null && a.cf_user_snapshot.sid == sid)
                || (a.cf_user_snapshot == null && a.team != null
                    && a.team.team_member.Any(m => m.leave_date == null
                        && m.cf_users.sid == sid
                        && m.member_rights.HasFlag(TeamMemberRights.PerformTask))));
        }

        public bool HasViewingRight(cf_bp_worker_instnc_to_resume wr, string sid)
        {
            // The expression tree is rebuilt and compiled on every call.
            return GenerateViewingRightFunction(sid).Compile().Invoke(wr);
        }

        public bool HasClaimRight(cf_bp_worker_instnc_to_resume wr, string sid)
        {
            return GenerateApproverRightFunction(sid).Compile().Invoke(wr);
        }

        private class ExtraUtility
        {
            public static Expression<T> EMCompose<T>(Expression<T> first, Expression<T> second, Func<Expression, Expression, Expression> merge)
            {
                // This pairs the parameters by position, i, and maps each of the second lambda's
                // parameters to the first lambda's. The second lambda must therefore have at least
                // as many parameters as the first.
                Dictionary<ParameterExpression, ParameterExpression> map = first.Parameters
                    .Select((f, i) => new { f, s = second.Parameters[i] })
                    .ToDictionary(p => p.s, p => p.f);

                // Without this rewrite, the merged body would still refer to the second lambda's
                // own parameter, which the new lambda does not declare.
                Expression secondBody = ParameterRebinder.ReplaceParameters(map, second.Body);

                return Expression.Lambda<T>(merge(first.Body, secondBody), first.Parameters);
            }

            public static Expression<Func<T, bool>> EMAnd<T>(Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
            {
                // Expression.And on bool operands does not short-circuit, so a compiled result
                // evaluates both sides.
                return EMCompose(first, second, Expression.And);
            }

            public static Expression<Func<T, bool>> EMOr<T>(Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
            {
                // Expression.Or also does not short-circuit. In HasViewingRight, the approver
                // check therefore runs even when the team check is already true.
                return EMCompose(first, second, Expression.Or);
            }

            public class ParameterRebinder : ExpressionVisitor
            {
                private readonly Dictionary<ParameterExpression, ParameterExpression> map;

                public ParameterRebinder(Dictionary<ParameterExpression, ParameterExpression> map)
                {
                    // A null map becomes an empty one, so the visitor returns every parameter
                    // unchanged.
                    this.map = map ?? new Dictionary<ParameterExpression, ParameterExpression>();
                }

                public static Expression ReplaceParameters(Dictionary<ParameterExpression, ParameterExpression> map, Expression exp)
                {
                    return new ParameterRebinder(map).Visit(exp);
                }

                protected override Expression VisitParameter(ParameterExpression p)
                {
                    ParameterExpression replacement;
                    // Parameters that are not in the map, such as the inner lambda parameters m
                    // and a, are left as they are.
                    if (map.TryGetValue(p, out replacement))
                    {
                        p = replacement;
                    }
                    return base.VisitParameter(p);
                }
            }
        }
    }
}
