// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file holds the functions a tree may call: EF's canonical functions (Edm.*), the
// SQL Server built-ins that SqlFunctions and the provider manifest expose (SqlServer.*), the database's own
// functions (user-defined, called by their schema and name, e.g. dbo.DiffSecondsSkipExcluded), and aggregates,
// each with SQL Server's semantics (1-based positions, DATEDIFF counting boundaries, NULL in, NULL out).
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Evaluates EF function calls over in-memory values: Call finds a body by namespace or schema
    /// plus name, returns null when any argument is null unless the name is null-taking, and
    /// converts the result to the call's primitive type; Aggregate does likewise over non-null
    /// inputs.
    /// </summary>
    internal static class Functions
    {
        private static readonly Dictionary<string, Func<object[], object>> Scalars =
            new Dictionary<string, Func<object[], object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Functions that take NULL arguments without returning NULL.</summary>
        private static readonly HashSet<string> NullTaking = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "SqlServer.COALESCE", "SqlServer.ISNULL", "SqlServer.ISDATE", "SqlServer.ISNUMERIC", "SqlServer.DATALENGTH" };

        public static object Call(EdmFunction function, object[] args, TypeUsage resultType)
        {
            // A built-in by its namespace (Edm, SqlServer); the database's own function by its schema, as SQL Server names it.
            var name = (function.BuiltInAttribute ? function.NamespaceName : function.Schema ?? "dbo") + "." + function.Name;
            if (!Scalars.TryGetValue(name, out var body))
                throw new NotSupportedException($"SQL Server stand-in: function {function.FullName} is not evaluated.");
            if (!NullTaking.Contains(name) && args.Any(a => a == null)) return null;
            var result = body(args);
            return resultType.EdmType is PrimitiveType p ? Values.Convert(result, p.ClrEquivalentType) : result;
        }

        public static object Aggregate(EdmFunction function, IEnumerable<object> input, TypeUsage resultType)
        {
            var values = input.Where(v => v != null).ToList();
            object result;
            switch (function.Name.ToUpperInvariant())
            {
                case "COUNT": case "BIGCOUNT": case "COUNT_BIG": result = values.Count; break;
                case "MIN": result = values.Count == 0 ? null : values.Aggregate((a, b) => Values.Compare(a, b) <= 0 ? a : b); break;
                case "MAX": result = values.Count == 0 ? null : values.Aggregate((a, b) => Values.Compare(a, b) >= 0 ? a : b); break;
                case "SUM": result = values.Count == 0 ? null : Sum(values); break;
                case "AVG": result = values.Count == 0 ? null : Divide(Sum(values), values.Count); break;
                case "STDEV": case "STDEVP": case "VAR": case "VARP":
                    var name = function.Name.ToUpperInvariant();
                    var population = name.EndsWith("P");
                    if (values.Count < (population ? 1 : 2)) { result = null; break; }
                    var numbers = values.Select(Convert.ToDouble).ToList();
                    var mean = numbers.Average();
                    var variance = numbers.Sum(x => (x - mean) * (x - mean)) / (numbers.Count - (population ? 0 : 1));
                    result = name.StartsWith("VAR") ? variance : Math.Sqrt(variance);
                    break;
                default: throw new NotSupportedException($"SQL Server stand-in: aggregate {function.FullName} is not evaluated.");
            }
            return resultType.EdmType is PrimitiveType p ? Values.Convert(result, p.ClrEquivalentType) : result;
        }

        private static object Sum(List<object> values) =>
            values.Any(v => v is double || v is float) ? (object)values.Sum(Convert.ToDouble) : values.Sum(Convert.ToDecimal);

        private static object Divide(object sum, int count) => sum is double d ? (object)(d / count) : (decimal)sum / count;

        private static string S(object v) => (string)Values.Convert(v, typeof(string));
        private static int I(object v) => (int)Values.Convert(v, typeof(int));
        private static double F(object v) => Convert.ToDouble(v, CultureInfo.InvariantCulture);

        private static DateTime Date(object v) =>
            v is DateTimeOffset o ? o.DateTime : v is TimeSpan t ? DateTime.MinValue + t : (DateTime)Values.Convert(v, typeof(DateTime));

        /// <summary>Applies a numeric function in the argument's own arithmetic (exact or approximate).</summary>
        private static object Num(object v, Func<decimal, decimal> exact, Func<double, double> approximate) =>
            v is double || v is float ? (object)approximate(F(v)) : exact(Convert.ToDecimal(v));

        /// <summary>Adds to a date, time or date-time-offset, keeping its type.</summary>
        private static object Shift(object v, string unit, double amount)
        {
            switch (v)
            {
                case DateTimeOffset o: return new DateTimeOffset(Add(o.DateTime, unit, amount), o.Offset);
                case TimeSpan t: return Add(DateTime.MinValue + t, unit, amount).TimeOfDay;
                default: return Add(Date(v), unit, amount);
            }
        }

        private static DateTime Add(DateTime d, string unit, double amount)
        {
            var n = (int)Math.Truncate(amount);
            switch (unit)
            {
                case "year": return d.AddYears(n);
                case "quarter": return d.AddMonths(3 * n);
                case "month": return d.AddMonths(n);
                case "week": return d.AddDays(7 * n);
                case "day": return d.AddDays(n);
                case "hour": return d.AddHours(n);
                case "minute": return d.AddMinutes(n);
                case "second": return d.AddSeconds(n);
                case "millisecond": return d.AddMilliseconds(n);
                case "microsecond": return d.AddTicks(10L * n);
                case "nanosecond": return d.AddTicks(n / 100);
                default: throw new NotSupportedException($"SQL Server stand-in: date part '{unit}' is not evaluated.");
            }
        }

        /// <summary>dbo.DiffSecondsSkipExcluded: the seconds from start to end, the excluded days (Saturdays and Sundays) left out; 0 when end is not later.</summary>
        private static long DiffSecondsSkipExcluded(DateTime start, DateTime end)
        {
            long seconds = 0;
            for (var from = start; from < end; from = from.Date.AddDays(1))
            {
                var until = from.Date.AddDays(1) < end ? from.Date.AddDays(1) : end;
                if (from.DayOfWeek != DayOfWeek.Saturday && from.DayOfWeek != DayOfWeek.Sunday) seconds += (long)(until - from).TotalSeconds;
            }
            return seconds;
        }

        /// <summary>DATEDIFF: the number of unit boundaries crossed between two dates.</summary>
        private static long Diff(string unit, object start, object end)
        {
            DateTime a = Date(start), b = Date(end);
            switch (unit)
            {
                case "year": return b.Year - a.Year;
                case "quarter": return (b.Year * 4 + (b.Month - 1) / 3) - (a.Year * 4 + (a.Month - 1) / 3);
                case "month": return (b.Year * 12 + b.Month) - (a.Year * 12 + a.Month);
                case "week": return Weeks(b) - Weeks(a);
                case "day": return (long)(b.Date - a.Date).TotalDays;
                case "hour": return Ticks(b, TimeSpan.TicksPerHour) - Ticks(a, TimeSpan.TicksPerHour);
                case "minute": return Ticks(b, TimeSpan.TicksPerMinute) - Ticks(a, TimeSpan.TicksPerMinute);
                case "second": return Ticks(b, TimeSpan.TicksPerSecond) - Ticks(a, TimeSpan.TicksPerSecond);
                case "millisecond": return Ticks(b, TimeSpan.TicksPerMillisecond) - Ticks(a, TimeSpan.TicksPerMillisecond);
                case "microsecond": return Ticks(b, 10) - Ticks(a, 10);
                // Diff computes in long and raises no overflow itself, whereas SQL Server's
                // DATEDIFF returns int and raises an overflow error once the count leaves int's
                // range, as nanoseconds do after about two seconds.
                case "nanosecond": return (b.Ticks - a.Ticks) * 100;
                default: throw new NotSupportedException($"SQL Server stand-in: date part '{unit}' is not evaluated.");
            }
        }

        private static long Ticks(DateTime d, long unit) => d.Ticks / unit;

        // Weeks start on Sunday (SQL Server's default DATEFIRST 7); 0001-01-07 was a Sunday.
        private static long Weeks(DateTime d) => (d.Date.Ticks - new DateTime(1, 1, 7).Ticks) / TimeSpan.TicksPerDay / 7;

        private static object Part(string unit, object v)
        {
            if (unit == "tzoffset") return v is DateTimeOffset o ? (int)o.Offset.TotalMinutes : 0;
            var d = Date(v);
            switch (unit)
            {
                case "year": return d.Year;
                case "quarter": return (d.Month - 1) / 3 + 1;
                case "month": return d.Month;
                case "dayofyear": return d.DayOfYear;
                case "day": return d.Day;
                case "week": return (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1;
                case "weekday": return (int)d.DayOfWeek + 1;
                case "hour": return d.Hour;
                case "minute": return d.Minute;
                case "second": return d.Second;
                case "millisecond": return d.Millisecond;
                case "microsecond": return (int)(d.Ticks % TimeSpan.TicksPerSecond / 10);
                case "nanosecond": return (int)(d.Ticks % TimeSpan.TicksPerSecond * 100);
                case "iso_week": return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d.AddDays(d.DayOfWeek == DayOfWeek.Sunday ? -3 : 4 - (int)d.DayOfWeek), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                default: throw new NotSupportedException($"SQL Server stand-in: date part '{unit}' is not evaluated.");
            }
        }

        private static readonly Dictionary<string, string> DateParts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["yy"] = "year", ["yyyy"] = "year", ["qq"] = "quarter", ["q"] = "quarter", ["mm"] = "month", ["m"] = "month",
            ["dy"] = "dayofyear", ["y"] = "dayofyear", ["dd"] = "day", ["d"] = "day", ["wk"] = "week", ["ww"] = "week",
            ["dw"] = "weekday", ["w"] = "weekday", ["hh"] = "hour", ["mi"] = "minute", ["n"] = "minute", ["ss"] = "second",
            ["s"] = "second", ["ms"] = "millisecond", ["mcs"] = "microsecond", ["ns"] = "nanosecond", ["tz"] = "tzoffset",
            ["isowk"] = "iso_week", ["isoww"] = "iso_week",
        };

        private static string Unit(object part) => DateParts.TryGetValue(S(part), out var u) ? u : S(part).ToLowerInvariant();

        private static int CharIndex(string find, string text, int start = 1)
        {
            if (find.Length == 0) return 0;
            start = Math.Max(start, 1);
            return start > text.Length ? 0 : text.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1;
        }

        /// <summary>SUBSTRING: a 1-based start that may lie before the string.</summary>
        private static string Substring(string s, int start, int length)
        {
            if (length < 0) throw new StandInException("Invalid length parameter passed to the substring function.");
            int from = Math.Max(start, 1), to = (int)Math.Min((long)start + length, s.Length + 1);
            return to <= from || from > s.Length ? "" : s.Substring(from - 1, to - from);
        }

        private static string Replace(string s, string find, string with) =>
            find.Length == 0 ? s : Regex.Replace(s, Regex.Escape(find), with.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static string Left(string s, int n) => n < 0 ? throw new StandInException("Invalid length parameter passed to the left function.") : s.Substring(0, Math.Min(n, s.Length));
        private static string Right(string s, int n) => n < 0 ? throw new StandInException("Invalid length parameter passed to the right function.") : s.Substring(s.Length - Math.Min(n, s.Length));
        private static string Reverse(string s) => new string(s.Reverse().ToArray());

        private static object Round(object v, int digits) =>
            Num(v, x => digits >= 0 ? Math.Round(x, Math.Min(digits, 28), MidpointRounding.AwayFromZero) : Math.Round(x / Pow10(-digits), MidpointRounding.AwayFromZero) * Pow10(-digits),
                x => Math.Round(x * Math.Pow(10, digits), MidpointRounding.AwayFromZero) / Math.Pow(10, digits));

        private static object Truncate(object v, int digits) =>
            Num(v, x => Math.Truncate(x * Pow10(digits)) / Pow10(digits), x => Math.Truncate(x * Math.Pow(10, digits)) / Math.Pow(10, digits));

        private static decimal Pow10(int n) => n >= 0 ? Enumerable.Repeat(10m, n).Aggregate(1m, (a, b) => a * b) : 1m / Pow10(-n);

        private static void Define(string names, Func<object[], object> body)
        {
            foreach (var name in names.Split(' ')) Scalars[name] = body;
        }

        static Functions()
        {
            // Strings. Matching follows the default collation: case-insensitive.
            Define("Edm.Concat", a => S(a[0]) + S(a[1]));
            Define("Edm.Contains", a => S(a[0]).IndexOf(S(a[1]), StringComparison.OrdinalIgnoreCase) >= 0);
            Define("Edm.StartsWith", a => S(a[0]).StartsWith(S(a[1]), StringComparison.OrdinalIgnoreCase));
            Define("Edm.EndsWith", a => S(a[0]).EndsWith(S(a[1]), StringComparison.OrdinalIgnoreCase));
            Define("Edm.IndexOf", a => CharIndex(S(a[0]), S(a[1])));
            Define("SqlServer.CHARINDEX", a => CharIndex(S(a[0]), S(a[1]), a.Length > 2 ? I(a[2]) : 1));
            Define("Edm.Length SqlServer.LEN", a => S(a[0]).TrimEnd(' ').Length);
            // Every string counts two bytes per character, as nvarchar does, even where SQL Server
            // would give a varchar value's byte count; any other non-null type gives null here,
            // while SQL Server returns its storage size, such as 4 for an int.
            Define("SqlServer.DATALENGTH", a => a[0] == null ? null : a[0] is byte[] b ? b.Length : a[0] is string s ? (object)(2 * s.Length) : null);
            Define("Edm.Substring SqlServer.SUBSTRING", a => Substring(S(a[0]), I(a[1]), I(a[2])));
            Define("Edm.ToLower SqlServer.LOWER", a => S(a[0]).ToLowerInvariant());
            Define("Edm.ToUpper SqlServer.UPPER", a => S(a[0]).ToUpperInvariant());
            Define("Edm.Trim", a => S(a[0]).Trim(' '));
            Define("Edm.LTrim SqlServer.LTRIM", a => S(a[0]).TrimStart(' '));
            Define("Edm.RTrim SqlServer.RTRIM", a => S(a[0]).TrimEnd(' '));
            Define("Edm.Replace SqlServer.REPLACE", a => Replace(S(a[0]), S(a[1]), S(a[2])));
            Define("Edm.Left SqlServer.LEFT", a => Left(S(a[0]), I(a[1])));
            Define("Edm.Right SqlServer.RIGHT", a => Right(S(a[0]), I(a[1])));
            Define("Edm.Reverse SqlServer.REVERSE", a => Reverse(S(a[0])));
            // A negative count gives an empty string here, in SPACE and in REPLICATE below; SQL
            // Server returns NULL for both.
            Define("SqlServer.SPACE", a => new string(' ', Math.Max(0, I(a[0]))));
            Define("SqlServer.REPLICATE", a => string.Concat(Enumerable.Repeat(S(a[0]), Math.Max(0, I(a[1])))));
            // SQL Server's STUFF returns NULL when start is 0 or less or past the string's end;
            // here a start of 0 or less throws from Left, a start past the end appends the insert
            // (STUFF('abc', 10, 1, 'x') gives 'abcx'), and a negative length is not checked.
            Define("SqlServer.STUFF", a => Left(S(a[0]), I(a[1]) - 1) + S(a[3]) + S(a[0]).Substring(Math.Min(S(a[0]).Length, I(a[1]) - 1 + I(a[2]))));
            Define("SqlServer.ASCII SqlServer.UNICODE", a => S(a[0]).Length == 0 ? null : (object)(int)S(a[0])[0]);
            // Any code becomes a char here, while SQL Server's CHAR returns NULL outside 0 to 255.
            Define("SqlServer.CHAR SqlServer.NCHAR", a => ((char)I(a[0])).ToString());
            // The optional quote-character argument is ignored, so brackets are always used, and
            // no length limit applies, whereas SQL Server's QUOTENAME returns NULL for input
            // longer than 128 characters.
            Define("SqlServer.QUOTENAME", a => "[" + S(a[0]).Replace("]", "]]") + "]");
            // Decimal parsing rejects some strings SQL Server's ISNUMERIC counts as numeric, such
            // as a lone '$'.
            Define("SqlServer.ISNUMERIC", a => a[0] != null && decimal.TryParse(S(a[0]), NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? 1 : 0);
            Define("SqlServer.COALESCE SqlServer.ISNULL", a => a.FirstOrDefault(x => x != null));

            // Dates and times.
            Define("Edm.Year SqlServer.YEAR", a => Date(a[0]).Year);
            Define("Edm.Month SqlServer.MONTH", a => Date(a[0]).Month);
            Define("Edm.Day SqlServer.DAY", a => Date(a[0]).Day);
            Define("Edm.DayOfYear", a => Date(a[0]).DayOfYear);
            Define("Edm.Hour", a => Date(a[0]).Hour);
            Define("Edm.Minute", a => Date(a[0]).Minute);
            Define("Edm.Second", a => Date(a[0]).Second);
            Define("Edm.Millisecond", a => Date(a[0]).Millisecond);
            Define("Edm.CurrentDateTime SqlServer.GETDATE SqlServer.SYSDATETIME SqlServer.CURRENT_TIMESTAMP", a => DateTime.Now);
            Define("Edm.CurrentUtcDateTime SqlServer.GETUTCDATE SqlServer.SYSUTCDATETIME", a => DateTime.UtcNow);
            Define("Edm.CurrentDateTimeOffset SqlServer.SYSDATETIMEOFFSET", a => DateTimeOffset.Now);
            Define("Edm.GetTotalOffsetMinutes", a => (int)((DateTimeOffset)a[0]).Offset.TotalMinutes);
            foreach (var unit in new[] { "Year", "Month", "Day", "Hour", "Minute", "Second", "Millisecond", "Microsecond", "Nanosecond" })
            {
                var u = unit.ToLowerInvariant();
                Define("Edm.Add" + unit + "s", a => Shift(a[0], u, F(a[1])));
                Define("Edm.Diff" + unit + "s", a => Diff(u, a[0], a[1]));
            }
            Define("Edm.TruncateTime", a => a[0] is DateTimeOffset o ? new DateTimeOffset(o.Date, o.Offset) : (object)Date(a[0]).Date);
            Define("Edm.CreateDateTime", a => new DateTime(I(a[0]), I(a[1]), I(a[2]), I(a[3]), I(a[4]), 0).AddTicks((long)(F(a[5]) * TimeSpan.TicksPerSecond)));
            Define("Edm.CreateDateTimeOffset", a => new DateTimeOffset(new DateTime(I(a[0]), I(a[1]), I(a[2]), I(a[3]), I(a[4]), 0).AddTicks((long)(F(a[5]) * TimeSpan.TicksPerSecond)), TimeSpan.FromMinutes(I(a[6]))));
            Define("Edm.CreateTime", a => new TimeSpan(I(a[0]), I(a[1]), 0) + TimeSpan.FromTicks((long)(F(a[2]) * TimeSpan.TicksPerSecond)));
            Define("SqlServer.DATEADD", a => Shift(a[2], Unit(a[0]), F(a[1])));
            Define("SqlServer.DATEDIFF", a => Diff(Unit(a[0]), a[1], a[2]));
            Define("SqlServer.DATEPART", a => Part(Unit(a[0]), a[1]));
            Define("SqlServer.DATENAME", a => Unit(a[0]) == "month" ? Date(a[1]).ToString("MMMM", CultureInfo.InvariantCulture)
                : Unit(a[0]) == "weekday" ? Date(a[1]).DayOfWeek.ToString() : S(Part(Unit(a[0]), a[1])));
            // DateTime.TryParse accepts years down to 1, while SQL Server's ISDATE returns 0 for
            // dates before 1753.
            Define("SqlServer.ISDATE", a => a[0] != null && DateTime.TryParse(S(a[0]), CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? 1 : 0);

            // Mathematics.
            Define("Edm.Abs SqlServer.ABS", a => Num(a[0], Math.Abs, Math.Abs));
            Define("Edm.Ceiling SqlServer.CEILING", a => Num(a[0], Math.Ceiling, Math.Ceiling));
            Define("Edm.Floor SqlServer.FLOOR", a => Num(a[0], Math.Floor, Math.Floor));
            Define("Edm.Round SqlServer.ROUND", a => a.Length > 2 && I(a[2]) != 0 ? Truncate(a[0], I(a[1])) : Round(a[0], a.Length > 1 ? I(a[1]) : 0));
            Define("Edm.Truncate", a => Truncate(a[0], a.Length > 1 ? I(a[1]) : 0));
            Define("Edm.Power SqlServer.POWER", a => Math.Pow(F(a[0]), F(a[1])));
            Define("SqlServer.SIGN", a => Num(a[0], x => Math.Sign(x), x => Math.Sign(x)));
            Define("SqlServer.SQUARE", a => F(a[0]) * F(a[0]));
            // Math.Sqrt gives NaN for a negative argument where SQL Server raises an invalid
            // floating point operation error; LOG, LOG10, ASIN and ACOS outside their domains
            // likewise give NaN or negative infinity here instead of an error.
            Define("SqlServer.SQRT", a => Math.Sqrt(F(a[0])));
            Define("SqlServer.EXP", a => Math.Exp(F(a[0])));
            Define("SqlServer.LOG", a => a.Length > 1 ? Math.Log(F(a[0]), F(a[1])) : Math.Log(F(a[0])));
            Define("SqlServer.LOG10", a => Math.Log10(F(a[0])));
            Define("SqlServer.PI", a => Math.PI);
            Define("SqlServer.SIN", a => Math.Sin(F(a[0])));
            Define("SqlServer.COS", a => Math.Cos(F(a[0])));
            Define("SqlServer.TAN", a => Math.Tan(F(a[0])));
            Define("SqlServer.COT", a => 1 / Math.Tan(F(a[0])));
            Define("SqlServer.ASIN", a => Math.Asin(F(a[0])));
            Define("SqlServer.ACOS", a => Math.Acos(F(a[0])));
            Define("SqlServer.ATAN", a => Math.Atan(F(a[0])));
            Define("SqlServer.ATN2", a => Math.Atan2(F(a[0]), F(a[1])));
            Define("SqlServer.DEGREES", a => Num(a[0], x => x * 180 / (decimal)Math.PI, x => x * 180 / Math.PI));
            Define("SqlServer.RADIANS", a => Num(a[0], x => x * (decimal)Math.PI / 180, x => x * Math.PI / 180));
            Define("Edm.BitwiseAnd", a => Convert.ToInt64(a[0]) & Convert.ToInt64(a[1]));
            Define("Edm.BitwiseOr", a => Convert.ToInt64(a[0]) | Convert.ToInt64(a[1]));
            Define("Edm.BitwiseXor", a => Convert.ToInt64(a[0]) ^ Convert.ToInt64(a[1]));
            Define("Edm.BitwiseNot", a => ~Convert.ToInt64(a[0]));
            Define("Edm.NewGuid SqlServer.NEWID", a => Guid.NewGuid());

            // The database's own functions.
            Define("dbo.DiffSecondsSkipExcluded", a => DiffSecondsSkipExcluded(Date(a[0]), Date(a[1])));
        }
    }
}
