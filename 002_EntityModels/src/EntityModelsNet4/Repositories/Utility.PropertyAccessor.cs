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

        /// <summary>A compiled writer of the property <paramref name="propertyName"/> of a <typeparamref name="T"/>, from a <typeparamref name="TValue"/>.</summary>
        public static Action<T, TValue> CreatePropertySetter<T, TValue>(string propertyName)
        {
            var target = Expression.Parameter(typeof(T), "x");
            var value = Expression.Parameter(typeof(TValue), "value");
            var property = Expression.Property(target, propertyName);
            var body = Expression.Assign(property, Expression.Convert(value, property.Type));
            return Expression.Lambda<Action<T, TValue>>(body, target, value).Compile();
        }
    }
}
