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

        /// <summary>
        /// <paramref name="name"/> as a variable's name: it must start with a letter or "_" and hold only letters, digits and
        /// "_" (else FORM_REGEX_ERROR); at most <paramref name="maxLength"/> characters; when <paramref name="existing"/> is
        /// given, a name none of its rows holds yet (<see cref="GetNextValidName"/>).
        /// </summary>
        public string GetVariableValidatedName<T>(IQueryable<T> existing, PropertyInfo nameProperty, string name, bool caseSensitive, int maxLength)
        {
            name = (name ?? "").Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^[\p{L}_][\p{L}\p{N}_]*$"))
            {
                throw Exceptions.LFFormsExceptionFactory.Current.NewException(Exceptions.FormsErrorCode.FORM_REGEX_ERROR);
            }
            return existing == null ? Shorten(name, "", maxLength) : GetNextValidName(existing, nameProperty, name, maxLength, caseSensitive);
        }

        /// <summary>Whether no two of <paramref name="items"/> have the same <paramref name="key"/>; the keys held twice or more come back in <paramref name="duplicates"/>.</summary>
        public bool IsUniqueSet<T>(IEnumerable<T> items, Func<T, string> key, out List<string> duplicates)
        {
            duplicates = items.GroupBy(key).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            return duplicates.Count == 0;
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
