using System.Text;

namespace WebCommonCtrls
{
    /// <summary>
    /// Converts the date format of a form field, written as the jQuery UI date picker writes it (d, dd,
    /// D, DD, m, mm, M, MM, y, yy, '...' for literal text), to the format strings of .NET and of moment.js.
    /// </summary>
    public static class DateTimeFormatConverter
    {
        /// <summary>
        /// The .NET format string of the date picker format <paramref name="format"/> (e.g. "mm/dd/yy" gives "MM/dd/yyyy").
        /// </summary>
        public static string ConvertDateTimeToCSVersion(string format)
        {
            return Convert(format, new[] { "d", "dd", "ddd", "dddd", "M", "MM", "MMM", "MMMM", "yy", "yyyy" }, true);
        }

        /// <summary>
        /// The moment.js format string of the date picker format <paramref name="format"/> (e.g. "mm/dd/yy" gives "MM/DD/YYYY").
        /// </summary>
        public static string ConvertDateTimeToMomentVersion(string format)
        {
            return Convert(format, new[] { "D", "DD", "ddd", "dddd", "M", "MM", "MMM", "MMMM", "YY", "YYYY" }, false);
        }

        // tokens: day, day (2 digits), day name short, day name long, month, month (2 digits), month name short,
        // month name long, year (2 digits), year (4 digits).
        private static string Convert(string format, string[] tokens, bool dotNet)
        {
            if (string.IsNullOrEmpty(format))
            {
                return format;
            }
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < format.Length)
            {
                char c = format[i];
                int run = 1;
                while (i + run < format.Length && format[i + run] == c && run < 2)
                {
                    run++;
                }
                switch (c)
                {
                    case 'd': sb.Append(run == 2 ? tokens[1] : (dotNet && IsAlone(format, i, run) ? "%d" : tokens[0])); break;
                    case 'D': sb.Append(run == 2 ? tokens[3] : tokens[2]); break;
                    case 'm': sb.Append(run == 2 ? tokens[5] : (dotNet && IsAlone(format, i, run) ? "%M" : tokens[4])); break;
                    case 'M': sb.Append(run == 2 ? tokens[7] : tokens[6]); break;
                    case 'y': sb.Append(run == 2 ? tokens[9] : tokens[8]); break;
                    case '\'':
                        int end = format.IndexOf('\'', i + 1);
                        if (end == i + 1)
                        {
                            sb.Append(dotNet ? "\\'" : "[']");
                            i += 2;
                            continue;
                        }
                        string literal = end < 0 ? format.Substring(i + 1) : format.Substring(i + 1, end - i - 1);
                        sb.Append(dotNet ? "'" + literal + "'" : "[" + literal + "]");
                        i = end < 0 ? format.Length : end + 1;
                        continue;
                    default:
                        sb.Append(format, i, run);
                        break;
                }
                i += run;
            }
            return sb.ToString();
        }

        // A one-letter .NET format string is a standard format: a lone "d" or "M" needs the % prefix.
        private static bool IsAlone(string format, int index, int run)
        {
            return index == 0 && run == format.Length;
        }
    }
}
