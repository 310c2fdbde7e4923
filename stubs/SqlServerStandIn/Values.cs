// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file holds SQL Server's value rules: comparison under a case-insensitive,
// trailing-space-insensitive collation, NULL as unknown, conversions (CAST) and LIKE patterns.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class Values
    {
        private static readonly CompareInfo Collation = CultureInfo.InvariantCulture.CompareInfo;
        private static readonly ConcurrentDictionary<string, Regex> LikePatterns = new ConcurrentDictionary<string, Regex>();

        public static bool IsNumeric(object v) =>
            v is int || v is long || v is short || v is byte || v is decimal || v is double || v is float || v is sbyte || v is ushort || v is uint || v is ulong;

        private static bool IsFloating(object v) => v is double || v is float;

        /// <summary>Orders two values as SQL Server does; NULL sorts first.</summary>
        public static int Compare(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is string sa && b is string sb)
                return Collation.Compare(sa.TrimEnd(' '), sb.TrimEnd(' '), CompareOptions.IgnoreCase);
            if (IsNumeric(a) && IsNumeric(b))
                return IsFloating(a) || IsFloating(b)
                    ? System.Convert.ToDouble(a).CompareTo(System.Convert.ToDouble(b))
                    : System.Convert.ToDecimal(a).CompareTo(System.Convert.ToDecimal(b));
            if (a is byte[] ba && b is byte[] bb)
            {
                for (var i = 0; i < Math.Min(ba.Length, bb.Length); i++)
                    if (ba[i] != bb[i]) return ba[i].CompareTo(bb[i]);
                return ba.Length.CompareTo(bb.Length);
            }
            if (a is Row ra && b is Row rb)
            {
                for (var i = 0; i < ra.Values.Length; i++)
                {
                    var c = Compare(ra.Values[i], rb.Values[i]);
                    if (c != 0) return c;
                }
                return 0;
            }
            // When the string is the left operand, a string against a number is compared as text
            // after the number is turned into a string, so '10' sorts below 9. SQL Server instead
            // converts the string to the number by data type precedence.
            if (a.GetType() != b.GetType()) b = Convert(b, a.GetType());
            return ((IComparable)a).CompareTo(b);
        }

        /// <summary>Equality for grouping, DISTINCT, set operations and keys: NULL equals NULL here.</summary>
        public static bool SameValue(object a, object b) =>
            a == null || b == null ? a == b
            : a is string sa && b is string sb ? string.Equals(sa.TrimEnd(' '), sb.TrimEnd(' '), StringComparison.OrdinalIgnoreCase)
            : a is Row ra && b is Row rb ? ra.Values.Length == rb.Values.Length && ra.Values.Zip(rb.Values, SameValue).All(same => same)
            : Compare(a, b) == 0;

        public static int Hash(object v) =>
            v == null ? 0
            : v is string s ? StringComparer.OrdinalIgnoreCase.GetHashCode(s.TrimEnd(' '))
            : IsNumeric(v) ? System.Convert.ToDouble(v).GetHashCode()
            : v is byte[] bytes ? bytes.Aggregate(bytes.Length, (h, x) => h * 31 + x)
            : v is Row row ? row.Values.Aggregate(19, (h, x) => h * 31 + Hash(x))
            : v.GetHashCode();

        public static readonly IEqualityComparer<object> Comparer = new ValueComparer();

        private sealed class ValueComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y) => SameValue(x, y);
            public int GetHashCode(object v) => Hash(v);
        }

        /// <summary>= as a predicate: unknown (null) when either side is NULL.</summary>
        public static object Equal(object a, object b) => a == null || b == null ? null : (object)SameValue(a, b);

        /// <summary>&lt;, &lt;=, &gt;, &gt;= as a predicate: unknown (null) when either side is NULL.</summary>
        public static object Order(object a, object b, Func<int, bool> test) => a == null || b == null ? null : (object)test(Compare(a, b));

        /// <summary>SQL's CAST/CONVERT to the CLR type of a store type.</summary>
        public static object Convert(object value, Type type)
        {
            if (value == null || value is DBNull) return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return ToText(value);
            if (value is string text)
            {
                text = text.Trim();
                if (type == typeof(Guid)) return Guid.Parse(text);
                if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                // Text other than 1 or true gives false in this stub. SQL Server accepts 'false'
                // and '0', but it raises a conversion error for any other text cast to bit.
                if (type == typeof(bool)) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (type == typeof(byte[])) return Encoding.Unicode.GetBytes(text);
                // Text with a fraction that is cast to an integer type is parsed as decimal and
                // truncated below, so '2.7' gives 2. SQL Server instead raises a conversion error.
                value = decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (value is DateTimeOffset dto && type == typeof(DateTime)) return dto.DateTime;
            if (value is DateTime dt && type == typeof(DateTimeOffset)) return new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), TimeSpan.Zero);
            if (value is bool b) value = b ? 1 : 0;
            if (type == typeof(bool)) return System.Convert.ToDecimal(value) != 0;
            // Conversion from an exact or approximate number to an integer truncates, as CAST does.
            if (IsIntegral(type) && (value is decimal || IsFloating(value))) value = Math.Truncate(System.Convert.ToDecimal(value));
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static bool IsIntegral(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte);

        private static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "1" : "0";
                // A datetime becomes text in the ODBC canonical form (CONVERT style 121). A plain
                // CAST in SQL Server uses a default style that spells the month as a name and uses
                // a 12-hour clock with AM or PM.
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case DateTimeOffset d: return d.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture);
                case Guid g: return g.ToString().ToUpperInvariant();
                case byte[] bytes: return Encoding.Unicode.GetString(bytes);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>SQL's LIKE: % and _ wildcards, [set] and [^set] classes, an optional escape character;
        /// case-insensitive like the default collation.</summary>
        public static bool Like(string value, string pattern, string escape) =>
            LikePatterns.GetOrAdd(escape + "\u0001" + pattern, _ => LikeRegex(pattern, string.IsNullOrEmpty(escape) ? (char?)null : escape[0]))
                .IsMatch(value.TrimEnd(' '));

        private static Regex LikeRegex(string pattern, char? escape)
        {
            var regex = new StringBuilder("^");
            for (var i = 0; i < pattern.Length; i++)
            {
                var c = pattern[i];
                if (c == escape && i + 1 < pattern.Length) regex.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '%') regex.Append(".*");
                else if (c == '_') regex.Append('.');
                else if (c == '[' && pattern.IndexOf(']', i + 1) is var end && end > i + 1)
                {
                    var set = pattern.Substring(i + 1, end - i - 1).Replace("\\", "\\\\").Replace("[", "\\[");
                    regex.Append('[').Append(set).Append(']');
                    i = end;
                }
                else regex.Append(Regex.Escape(c.ToString()));
            }
            return new Regex(regex.Append(" *$").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
