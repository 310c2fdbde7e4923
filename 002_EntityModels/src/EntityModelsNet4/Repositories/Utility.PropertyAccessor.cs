using System;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.QueryObjects
{
    public static partial class Utility
    {
        /// <summary>A compiled reader of the property <paramref name="propertyName"/> of a <typeparamref name="T"/>, as a <typeparamref name="TResult"/>.</summary>
        public static Func<T, TResult> CreatePropertyAccessor<T, TResult>(string propertyName)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            var body = Expression.Convert(Expression.Property(parameter, propertyName), typeof(TResult));
            return Expression.Lambda<Func<T, TResult>>(body, parameter).Compile();
        }
    }
}
