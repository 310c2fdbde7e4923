/*
 * Keeps one registry of named functions, each with its inclusive bounds on argument count and a
 * body over object values, filled once by the private constructor and only read after that.
 * CheckCall tests a name and argument count without running anything, and Call runs a body on
 * values already computed. Operators reach the registry through OperatorFunctions as the
 * underscore functions. ToNumber, ToText, ToBool and ToDate turn one kind of value into another;
 * Flatten spreads repeating values for aggregates, and Map applies operators row by row. ToResult
 * and the Convert methods turn a final value into an EvaluationResult and then into the text a
 * field stores.
 */
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using WebCommonCtrls;

namespace QuaraZo.FormulaParser
{
    /// <summary>
    /// The functions a formula can call and the operators it can use (written as the functions "_ADD", "_SUB"...
    /// in a parsed expression), over the values of a formula: blank (null), a number (<see cref="double"/>), a
    /// text, TRUE/FALSE (<see cref="bool"/>), a date or time (<see cref="DateTime"/>; a time is a time of
    /// 1899-12-30, day 0 of the date serials) or the values of a repeating variable (<see cref="List{T}"/>).
    /// It also turns an <see cref="EvaluationResult"/> into the text a field keeps.
    /// </summary>
    public class FunctionLibrary
    {
        /// <summary>
        /// Created when the type is first used; the constructor is private, so Current hands out
        /// this instance only.
        /// </summary>
        private static readonly FunctionLibrary _Current = new FunctionLibrary();

        /// <summary>The operators and the functions that stand for them in a parsed expression.</summary>
        internal static readonly Dictionary<string, string> OperatorFunctions = new Dictionary<string, string>
        {
            { "+", "_ADD" }, { "-", "_SUB" }, { "*", "_MUL" }, { "/", "_DIV" }, { "^", "_POW" }, { "&", "_CAT" },
            { "=", "_EQ" }, { "<>", "_NE" }, { "<", "_LT" }, { "<=", "_LE" }, { ">", "_GT" }, { ">=", "_GE" },
        };

        /// <summary>
        /// Day 0 of the date serials: a time without a date is a DateTime on this day, TIME builds
        /// on it, and ToText prints such a value as a time only.
        /// </summary>
        private static readonly DateTime TimeBase = new DateTime(1899, 12, 30);
        /// <summary>
        /// Serials outside MinDate..MaxDate are rejected by FromSerial and by the date and time
        /// conversions before DateTime.FromOADate sees them; MinDate is negative because its date
        /// is earlier than TimeBase.
        /// </summary>
        private static readonly double MinDate = new DateTime(100, 1, 1).ToOADate();
        private static readonly double MaxDate = DateTime.MaxValue.AddDays(-1).ToOADate();

        /// <summary>
        /// Min and Max are inclusive and are checked by both CheckCall and Call.
        /// </summary>
        private class Function
        {
            public int Min;
            public int Max;
            public Func<object[], object> Body;   // null: the evaluator computes it (IF evaluates one branch only, ROW needs the calling row)
        }

        /// <summary>
        /// Keyed by capitals with the default case-sensitive comparer, so a name must be
        /// upper-cased before lookup, as the generator does.
        /// </summary>
        private readonly Dictionary<string, Function> _Functions = new Dictionary<string, Function>();

        /// <summary>The function library.</summary>
        public static FunctionLibrary Current
        {
            get { return _Current; }
        }

        private FunctionLibrary()
        {
            // SUM(Table.Column, 5) adds every row plus 5, because Numbers flattens its arguments;
            // with no numbers it gives 0.
            Add("SUM", 1, int.MaxValue, a => Numbers(a).Sum());
            // With no numbers, Divide(0, 0) throws the divide-by-zero error instead of returning
            // NaN.
            Add("AVERAGE", 1, int.MaxValue, a => { List<double> n = Numbers(a).ToList(); return n.Count == 0 ? Divide(0, 0) : n.Average(); });
            // DefaultIfEmpty(0) makes MIN and MAX of no numbers 0 instead of throwing.
            Add("MIN", 1, int.MaxValue, a => Numbers(a).DefaultIfEmpty(0).Min());
            Add("MAX", 1, int.MaxValue, a => Numbers(a).DefaultIfEmpty(0).Max());
            // Counts numbers only: COUNT(1, "x", blank, "2") gives 2.
            Add("COUNT", 1, int.MaxValue, a => (double)Numbers(a).Count());
            // The digits are truncated toward zero by the cast before Round scales by them.
            Add("ROUND", 1, 2, a => Round(ToNumber(a[0]), a.Length > 1 ? (int)ToNumber(a[1]) : 0));
            Add("ABS", 1, 1, a => Math.Abs(ToNumber(a[0])));
            // Floor, not truncation: INT(-2.5) is -3.
            Add("INT", 1, 1, a => Math.Floor(ToNumber(a[0])));
            // The result takes the divisor's sign: MOD(-7, 3) is -7 - 3 * Floor(-2.33) = -7 + 9 =
            // 2, and a zero divisor throws through Divide.
            Add("MOD", 2, 2, a => { double n = ToNumber(a[0]), d = ToNumber(a[1]); return n - d * Math.Floor(Divide(n, d)); });
            // A null body passes CheckCall but makes Call throw, so IF has to be computed
            // elsewhere.
            Add("IF", 2, 3, null);
            // AND and OR read every value of a repeating variable; over an empty list AND gives
            // TRUE and OR gives FALSE.
            Add("AND", 1, int.MaxValue, a => Flatten(a).All(ToBool));
            Add("OR", 1, int.MaxValue, a => Flatten(a).Any(ToBool));
            Add("NOT", 1, 1, a => !ToBool(a[0]));
            Add("CONCATENATE", 1, int.MaxValue, a => string.Concat(Flatten(a).Select(ToText)));
            Add("LEN", 1, 1, a => (double)ToText(a[0]).Length);
            Add("UPPER", 1, 1, a => ToText(a[0]).ToUpper(CultureInfo.CurrentCulture));
            Add("LOWER", 1, 1, a => ToText(a[0]).ToLower(CultureInfo.CurrentCulture));
            // Collapses only runs of spaces; tabs and other whitespace inside the text stay.
            Add("TRIM", 1, 1, a => Regex.Replace(ToText(a[0]).Trim(), " {2,}", " "));
            Add("LEFT", 1, 2, a => Left(ToText(a[0]), a.Length > 1 ? ToNumber(a[1]) : 1));
            // Reverses, takes from the left, reverses back: RIGHT("abcd", 2) takes "dc" from
            // "dcba" and returns "cd".
            Add("RIGHT", 1, 2, a => { string s = ToText(a[0]); string r = Left(new string(s.Reverse().ToArray()), a.Length > 1 ? ToNumber(a[1]) : 1); return new string(r.Reverse().ToArray()); });
            Add("MID", 3, 3, a => Mid(ToText(a[0]), ToNumber(a[1]), ToNumber(a[2])));
            // TODAY and NOW read the server's local clock.
            Add("TODAY", 0, 0, a => DateTime.Today);
            Add("NOW", 0, 0, a => DateTime.Now);
            Add("DATE", 3, 6, MakeDate);
            // Units past their range carry into the next day: TIME(25, 0, 0) falls on the day
            // after TimeBase, so ToText prints a date with it.
            Add("TIME", 3, 3, a => TimeBase.AddHours(ToNumber(a[0])).AddMinutes(ToNumber(a[1])).AddSeconds(ToNumber(a[2])));
            Add("YEAR", 1, 1, a => (double)ToDate(a[0]).Year);
            Add("MONTH", 1, 1, a => (double)ToDate(a[0]).Month);
            Add("DAY", 1, 1, a => (double)ToDate(a[0]).Day);
            // A text of spaces is not blank; a repeating variable is blank when it has no values
            // or all its values are null or "".
            Add("ISBLANK", 1, 1, a => a[0] == null || (a[0] as string) == "" || (a[0] is List<object> list && list.All(v => v == null || (v as string) == "")));
            Add("ROW", 0, 0, null);
            // The position is counted from 1; see Index.
            Add("INDEX", 2, 2, a => Index(a[0], ToNumber(a[1])));

            // Number literals from the generator arrive here as doubles and pass through
            // unchanged.
            Add("_BN", 1, 1, a => ToNumber(a[0]));
            // Unary operators apply to each row of a repeating value.
            Add("_NEG", 1, 1, a => Map(a[0], v => -ToNumber(v)));
            Add("_PCT", 1, 1, a => Map(a[0], v => ToNumber(v) / 100));
            // Addition and subtraction keep dates; the other arithmetic operators turn dates into
            // serial numbers.
            Add("_ADD", 2, 2, a => Map(a[0], a[1], AddValues));
            Add("_SUB", 2, 2, a => Map(a[0], a[1], SubtractValues));
            Add("_MUL", 2, 2, a => Map(a[0], a[1], (x, y) => ToNumber(x) * ToNumber(y)));
            Add("_DIV", 2, 2, a => Map(a[0], a[1], (x, y) => Divide(ToNumber(x), ToNumber(y))));
            Add("_POW", 2, 2, a => Map(a[0], a[1], (x, y) => Power(ToNumber(x), ToNumber(y))));
            Add("_CAT", 2, 2, a => Map(a[0], a[1], (x, y) => ToText(x) + ToText(y)));
            // Each comparison gives a bool, or a list of bools over the rows of a repeating value.
            Add("_EQ", 2, 2, a => Map(a[0], a[1], (x, y) => Compare(x, y) == 0));
            Add("_NE", 2, 2, a => Map(a[0], a[1], (x, y) => Compare(x, y) != 0));
            Add("_LT", 2, 2, a => Map(a[0], a[1], (x, y) => Compare(x, y) < 0));
            Add("_LE", 2, 2, a => Map(a[0], a[1], (x, y) => Compare(x, y) <= 0));
            Add("_GT", 2, 2, a => Map(a[0], a[1], (x, y) => Compare(x, y) > 0));
            Add("_GE", 2, 2, a => Map(a[0], a[1], (x, y) => Compare(x, y) >= 0));
        }

        /// <summary>
        /// Assigning through the indexer means a second Add under the same name replaces the first.
        /// </summary>
        private void Add(string name, int min, int max, Func<object[], object> body)
        {
            _Functions[name] = new Function { Min = min, Max = max, Body = body };
        }

        /// <summary>
        /// Checks that the function <paramref name="name"/> (in capitals) exists and takes <paramref name="argumentCount"/>
        /// arguments; else throws <see cref="FormsErrorCode.FormulaSyntaxError"/> for <paramref name="expression"/>.
        /// </summary>
        public void CheckCall(string name, int argumentCount, string expression)
        {
            Function function;
            // Ignores the body, so IF and ROW pass here even though Call rejects them; the error
            // carries position 0 of the expression.
            if (!_Functions.TryGetValue(name, out function) || argumentCount < function.Min || argumentCount > function.Max)
            {
                throw FormulaExpressionParser.SyntaxError(expression, 0).AddDataToError("Function", name, "Arguments", argumentCount);
            }
        }

        /// <summary>
        /// Calls the function (or operator function) <paramref name="name"/> with the values <paramref name="args"/>.
        /// </summary>
        public object Call(string name, object[] args)
        {
            Function function;
            // The syntax error is built with the function's name where an expression would go,
            // since Call has no expression.
            if (!_Functions.TryGetValue(name, out function) || function.Body == null || args.Length < function.Min || args.Length > function.Max)
            {
                throw FormulaExpressionParser.SyntaxError(name, 0).AddDataToError("Function", name, "Arguments", args.Length);
            }
            return function.Body(args);
        }

        /// <summary>The value as an <see cref="EvaluationResult"/>; the values of a repeating variable become their texts, comma separated.</summary>
        public EvaluationResult ToResult(object value)
        {
            // DVal holds the number, 1 or 0 for a bool, or a date's serial; a list keeps only its
            // joined text, and null falls to STRING with SVal "".
            if (value is double)
            {
                return new EvaluationResult { Type = EvalType.DOUBLE, DVal = (double)value, SVal = ToText(value) };
            }
            if (value is bool)
            {
                return new EvaluationResult { Type = EvalType.BOOL, DVal = (bool)value ? 1 : 0, SVal = ToText(value) };
            }
            if (value is DateTime)
            {
                return new EvaluationResult { Type = EvalType.DATE, DVal = ((DateTime)value).ToOADate(), SVal = ToText(value) };
            }
            if (value is List<object>)
            {
                return new EvaluationResult { Type = EvalType.ARRAY, SVal = string.Join(", ", ((List<object>)value).Select(ToText)) };
            }
            return new EvaluationResult { Type = EvalType.STRING, SVal = ToText(value) };
        }

        /// <summary>The result as the text of a text or number field.</summary>
        public string ConvertResultToString(EvaluationResult result)
        {
            // Builds the text again from DVal, so a DATE result whose serial lies on TimeBase
            // prints as a time only.
            switch (result.Type)
            {
                case EvalType.DOUBLE:
                    return ToText(result.DVal);
                case EvalType.BOOL:
                    return ToText(result.DVal != 0);
                case EvalType.DATE:
                    return ToText(DateTime.FromOADate(result.DVal));
                default:
                    return result.SVal ?? "";
            }
        }

        /// <summary>
        /// The result as a date field keeps it ("yyyy-MM-dd", with " HH:mm:ss" when <paramref name="showTime"/>): a date,
        /// a date serial number, or a text in the field's date <paramref name="format"/> or an invariant one.
        /// Blank gives ""; null when the result is no date.
        /// </summary>
        public string TryConvertResultAsDate(EvaluationResult result, bool showTime, string format)
        {
            DateTime date;
            // Numbers are read as serials: DOUBLE 1.5 gives "1899-12-31 12:00:00" with showTime.
            if (result.Type == EvalType.DATE || result.Type == EvalType.DOUBLE)
            {
                // The range check comes first because DateTime.FromOADate throws on serials it
                // cannot represent.
                if (result.DVal < MinDate || result.DVal > MaxDate)
                {
                    return null;
                }
                date = DateTime.FromOADate(result.DVal);
            }
            else if (string.IsNullOrWhiteSpace(result.SVal))
            {
                return "";
            }
            else if (!(TryParseExact(result.SVal, DateTimeFormatConverter.ConvertDateTimeToCSVersion((format ?? "").Split(',')[0]), out date)
                     || DateTime.TryParse(result.SVal, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)))
            {
                return null;
            }
            return date.ToString(showTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The result as a time field keeps it ("HH:mm:ss"): the time of a date, a fraction of a day, or a text in the
        /// field's time <paramref name="format"/> or an invariant one. Blank gives ""; null when the result is no time.
        /// </summary>
        public string TryConvertResultAsTime(EvaluationResult result, string format)
        {
            DateTime time;
            // A fraction of a day gives its time: 0.25 gives "06:00:00", and any whole days are
            // dropped.
            if (result.Type == EvalType.DATE || result.Type == EvalType.DOUBLE)
            {
                if (result.DVal < MinDate || result.DVal > MaxDate)
                {
                    return null;
                }
                time = DateTime.FromOADate(result.DVal);
            }
            else if (string.IsNullOrWhiteSpace(result.SVal))
            {
                return "";
            }
            else if (!(TryParseExact(result.SVal, string.IsNullOrEmpty(format) ? null : format.Replace("a", "tt"), out time)
                     || DateTime.TryParse(result.SVal, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out time)))
            {
                return null;
            }
            return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static bool TryParseExact(string text, string format, out DateTime value)
        {
            value = default(DateTime);
            // A null or empty format returns false without parsing; the text is trimmed before an
            // exact parse.
            return !string.IsNullOrEmpty(format) && DateTime.TryParseExact(text.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        // Conversions between the kinds of values.

        internal static IEnumerable<object> Flatten(IEnumerable<object> values)
        {
            // Recursive, so lists nested at any depth come out as one sequence in order.
            return values.SelectMany(v => v is List<object> ? Flatten((List<object>)v) : new[] { v });
        }

        // The numbers among the values, as the aggregate functions take them: blanks and texts that are no number are skipped.
        private static IEnumerable<double> Numbers(object[] args)
        {
            // Texts that are not numbers are skipped here, where ToNumber would throw; TRUE counts
            // as 1 and a date as its serial.
            foreach (object v in Flatten(args))
            {
                double d;
                if (v is string)
                {
                    if (double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    {
                        yield return d;
                    }
                }
                else if (v != null)
                {
                    yield return ToNumber(v);
                }
            }
        }

        /// <summary>
        /// Null and blank text give 0; other text must parse with the invariant culture, so "1e3"
        /// gives 1000 but "1,5" and any list throw FormulaInvalidValue.
        /// </summary>
        internal static double ToNumber(object value)
        {
            double d;
            if (value == null)
            {
                return 0;
            }
            if (value is double)
            {
                return (double)value;
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToOADate();
            }
            string text = value as string;
            if (text != null && text.Trim().Length == 0)
            {
                return 0;
            }
            if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            throw ValueError(value);
        }

        internal static string ToText(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is double)
            {
                // G15 hides binary noise: 0.1 + 0.2 prints as "0.3".
                return ((double)value).ToString("G15", CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return (bool)value ? "TRUE" : "FALSE";
            }
            if (value is DateTime)
            {
                DateTime date = (DateTime)value;
                // A time on TimeBase prints without a date, a date at midnight prints without a
                // time, and any other date prints with both.
                return date.Date == TimeBase ? date.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                    : date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is List<object>)
            {
                return string.Join(", ", ((List<object>)value).Select(ToText));
            }
            return (string)value;
        }

        /// <summary>
        /// Text may be "true" or "false" in any case, is FALSE when blank, and is otherwise read as
        /// a number that is TRUE when not 0; other text throws through ToNumber.
        /// </summary>
        internal static bool ToBool(object value)
        {
            string text = value as string;
            if (text != null)
            {
                bool b;
                if (bool.TryParse(text.Trim(), out b))
                {
                    return b;
                }
                return text.Trim().Length != 0 && ToNumber(text) != 0;
            }
            return ToNumber(value) != 0;
        }

        /// <summary>
        /// Order of tries: a DateTime, then text parsed with the invariant culture, then a serial
        /// checked by FromSerial.
        /// </summary>
        private static DateTime ToDate(object value)
        {
            DateTime date;
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            if (value is string && DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return FromSerial(ToNumber(value));
        }

        // The date of a date serial number (days since 1899-12-30).
        private static DateTime FromSerial(double serial)
        {
            // Out-of-range serials become a formula value error instead of the ArgumentException
            // from DateTime.FromOADate.
            if (serial < MinDate || serial > MaxDate)
            {
                throw ValueError(serial);
            }
            return DateTime.FromOADate(serial);
        }

        /// <summary>
        /// Returns the exception without throwing it; each caller throws it.
        /// </summary>
        private static LFFormsException ValueError(object value)
        {
            return LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormulaInvalidValue, ToText(value)).AddDataToError("Value", ToText(value));
        }

        // The functions.

        private static object Map(object value, Func<object, object> f)
        {
            // A repeating value gives a new list with f applied to each row.
            List<object> list = value as List<object>;
            return list == null ? f(value) : list.Select(f).ToList();
        }

        // An operator over two values; over the values of repeating variables, row by row (a single value goes with every row).
        private static object Map(object left, object right, Func<object, object, object> f)
        {
            // [1, 2] + 10 gives [11, 12], and [1, 2] + [3, 4] gives [4, 6]; two lists of different
            // lengths throw FormulaEvalAggregateDenominatorNotMatch.
            List<object> l = left as List<object>, r = right as List<object>;
            if (l == null && r == null)
            {
                return f(left, right);
            }
            if (l != null && r != null && l.Count != r.Count)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormulaEvalAggregateDenominatorNotMatch)
                    .AddDataToError("Left count", l.Count, "Right count", r.Count);
            }
            return Enumerable.Range(0, (l ?? r).Count).Select(i => f(l != null ? l[i] : left, r != null ? r[i] : right)).ToList<object>();
        }

        private static object AddValues(object x, object y)
        {
            // Exactly one date gives a date: a date plus 1.5 is a day and a half later, while two
            // dates give the sum of their serials as a plain number.
            double sum = ToNumber(x) + ToNumber(y);
            return (x is DateTime) != (y is DateTime) ? (object)FromSerial(sum) : sum;
        }

        private static object SubtractValues(object x, object y)
        {
            // A date minus a number is a date, a date minus a date is a number of days, and a
            // number minus a date is a number.
            double difference = ToNumber(x) - ToNumber(y);
            return x is DateTime && !(y is DateTime) ? (object)FromSerial(difference) : difference;
        }

        private static double Divide(double n, double d)
        {
            // Zero throws FormulaDivideByZero, where plain double division would give infinity or
            // NaN.
            if (d == 0)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormulaDivideByZero);
            }
            return n / d;
        }

        private static double Power(double x, double y)
        {
            double p = Math.Pow(x, y);
            // Math.Pow returns NaN for (-8)^(1/3) and infinity for 0^-1; both become value errors.
            if (double.IsNaN(p) || double.IsInfinity(p))
            {
                throw ValueError(p);
            }
            return p;
        }

        // Text and numbers compare as numbers when both are numbers, blank, dates or TRUE/FALSE; else as texts, case ignored.
        private static int Compare(object x, object y)
        {
            double dx, dy;
            // Blank text counts as 0, so "" = 0 is TRUE; "10" > 9 compares as numbers, while "abc"
            // against 1 compares the texts "abc" and "1".
            if (IsNumeric(x, out dx) && IsNumeric(y, out dy))
            {
                return dx.CompareTo(dy);
            }
            return string.Compare(ToText(x), ToText(y), StringComparison.CurrentCultureIgnoreCase);
        }

        private static bool IsNumeric(object value, out double d)
        {
            if (value is string)
            {
                d = 0;
                // d stays 0 for blank text; every value that is not text counts as numeric and
                // goes through ToNumber.
                return ((string)value).Trim().Length == 0 || double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            }
            d = ToNumber(value);
            return true;
        }

        private static double Round(double value, int digits)
        {
            // Halves round away from zero: ROUND(-2.5) is -3, and negative digits round to tens:
            // ROUND(1234, -2) scales to 12.34, rounds to 12 and gives 1200.
            double scale = Math.Pow(10, digits);
            return Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
        }

        private static string Left(string text, double count)
        {
            if (count < 0)
            {
                throw ValueError(count);
            }
            // A count past the end takes the whole text, and the cast truncates fractions:
            // LEFT("abc", 1.9) is "a".
            return text.Substring(0, (int)Math.Min(text.Length, count));
        }

        private static string Mid(string text, double start, double count)
        {
            if (start < 1 || count < 0)
            {
                throw ValueError(start < 1 ? start : count);
            }
            // The start counts from 1: MID("abcdef", 3, 2) takes "cdef" and keeps "cd"; a start
            // past the end gives "".
            return start > text.Length ? "" : Left(text.Substring((int)start - 1), count);
        }

        // DATE(year, month, day[, hour, minute, second]); months and days past their end carry over, as in Excel.
        private static object MakeDate(object[] a)
        {
            // CheckCall allows 4 or 5 arguments, but only 3 and 6 are accepted here.
            if (a.Length != 3 && a.Length != 6)
            {
                throw ValueError((double)a.Length);
            }
            try
            {
                // Months and days are added rather than set, so month 14 is February of the next
                // year and day 0 is the last day of the month before.
                DateTime date = new DateTime((int)ToNumber(a[0]), 1, 1).AddMonths((int)ToNumber(a[1]) - 1).AddDays(ToNumber(a[2]) - 1);
                return a.Length == 6 ? date.AddHours(ToNumber(a[3])).AddMinutes(ToNumber(a[4])).AddSeconds(ToNumber(a[5])) : date;
            }
            catch (ArgumentOutOfRangeException)
            {
                // A year outside DateTime's range or a sum past its bounds becomes a value error
                // that shows the arguments joined by "-".
                throw ValueError(string.Join("-", a.Select(ToText)));
            }
        }

        // INDEX(values, n): the n-th value (from 1) of a repeating variable.
        private static object Index(object values, double position)
        {
            // Flattening lets a single value be its own first row; the position's fraction is
            // dropped, so 2.7 returns the second value.
            List<object> list = Flatten(new[] { values }).ToList();
            if (position < 1 || position > list.Count)
            {
                throw ValueError(position);
            }
            return list[(int)position - 1];
        }
    }
}
