using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.QueryObjects
{
    public static partial class Utility
    {
        /// <summary>
        /// The filter "the property <paramref name="propertyName"/> of the object is one of <paramref name="values"/>",
        /// written as a chain of equalities with the values as constants (an empty list matches nothing), which the
        /// database evaluates faster than a parameterised Contains. The name may be a path through navigations
        /// ("cf_bp_steps.step_type").
        /// </summary>
        public static Expression<Func<T, bool>> FastContains<T, TValue>(this IEnumerable<TValue> values, string propertyName)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            var property = propertyName.Split('.').Aggregate((Expression)parameter, Expression.Property);
            Expression body = values.Distinct()
                .Select(v => (Expression)Expression.Equal(property, Expression.Constant(v, property.Type)))
                .Aggregate((Expression)null, (chain, equal) => chain == null ? equal : Expression.OrElse(chain, equal));
            return Expression.Lambda<Func<T, bool>>(body ?? Expression.Constant(false), parameter);
        }
    }
}
