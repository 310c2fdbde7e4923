/*
 * Rewrites an expression tree so that each ParameterExpression found as a key in the map is
 * replaced by its mapped value. This lets the bodies of two lambdas share one parameter when they
 * are combined.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.QueryObjects
{
    public class ParameterRebinder : ExpressionVisitor
    {
        private readonly Dictionary<ParameterExpression, ParameterExpression> map;

        public ParameterRebinder(Dictionary<ParameterExpression, ParameterExpression> map)
        {
            // A null map becomes an empty one, so the tree comes back with no parameters replaced.
            this.map = map ?? new Dictionary<ParameterExpression, ParameterExpression>();
        }

        public static Expression ReplaceParameters(Dictionary<ParameterExpression, ParameterExpression> map, Expression exp)
        {
            return new ParameterRebinder(map).Visit(exp);
        }

        protected override Expression VisitParameter(ParameterExpression p)
        {
            ParameterExpression replacement;
            if (map.TryGetValue(p, out replacement))
            {
                p = replacement;
            }
            return base.VisitParameter(p);
        }
    }
}
