using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace QuaraZo.CommonUtils
{
    /// <summary>Names for copies: a name no other row holds yet.</summary>
    public partial class NameHelper
    {
        public static NameHelper Current { get; } = new NameHelper();

        /// <summary>
        /// <paramref name="name"/>, or when a row of <paramref name="existing"/> holds it in <paramref name="nameProperty"/>,
        /// the first of "name (1)", "name (2)" ... that none holds; at most <paramref name="maxLength"/> characters (the name
        /// is shortened before its number). Names are compared ignoring case unless <paramref name="caseSensitive"/>.
        /// </summary>
        public string GetNextValidName<T>(IQueryable<T> existing, PropertyInfo nameProperty, string name, int maxLength, bool caseSensitive)
        {
            var row = Expression.Parameter(typeof(T), "row");
            var selector = Expression.Lambda<Func<T, string>>(Expression.Property(row, nameProperty), row);
            var taken = new HashSet<string>(existing.Select(selector).ToList().Where(n => n != null),
                caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
            name = (name ?? "").Trim();
            string candidate = Shorten(name, "", maxLength);
            for (int i = 1; taken.Contains(candidate); i++)
            {
                candidate = Shorten(name, " (" + i + ")", maxLength);
            }
            return candidate;
        }

        private static string Shorten(string name, string suffix, int maxLength)
        {
            return (name.Length + suffix.Length > maxLength ? name.Substring(0, Math.Max(0, maxLength - suffix.Length)) : name) + suffix;
        }
    }

    /// <summary>The property an expression such as <c>f =&gt; f.name</c> reads.</summary>
    public static class PropertyHelper<T>
    {
        public static PropertyInfo GetProperty<TValue>(Expression<Func<T, TValue>> selector)
        {
            var member = selector.Body as MemberExpression;
            var property = member == null ? null : member.Member as PropertyInfo;
            if (property == null)
            {
                throw new ArgumentException("The expression does not read a property.", nameof(selector));
            }
            return property;
        }
    }
}
