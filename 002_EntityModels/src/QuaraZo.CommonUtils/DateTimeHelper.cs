using System;
using System.Globalization;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Date and time helpers: UTC values of the database shown in a user's time zone, time stamps for the
    /// pages, time field values as the database keeps them, and durations without weekends.
    /// </summary>
    public static class DateTimeHelper
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The UTC time <paramref name="utc"/> in the time zone <paramref name="timeZone"/>, with its offset (null stays null).
        /// </summary>
        public static DateTimeOffset? ConvertUTCToLocalTimeWithOffset(this DateTime? utc, TimeZoneInfo timeZone)
        {
            if (!utc.HasValue)
            {
                return null;
            }
            DateTime utcValue = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc);
            return new DateTimeOffset(utcValue).ToOffset(timeZone.GetUtcOffset(utcValue));
        }

        /// <summary>
        /// The UTC time <paramref name="utc"/> in the time zone <paramref name="timeZone"/>, with its offset.
        /// </summary>
        public static DateTimeOffset? ConvertUTCToLocalTimeWithOffset(this DateTime utc, TimeZoneInfo timeZone)
        {
            return ConvertUTCToLocalTimeWithOffset((DateTime?)utc, timeZone);
        }

        /// <summary>
        /// The UTC time <paramref name="utc"/> as milliseconds since 1970-01-01 (the time stamps of JavaScript).
        /// </summary>
        public static long DateTimeToTimeStamp(DateTime utc)
        {
            return (long)(DateTime.SpecifyKind(utc, DateTimeKind.Utc) - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// <paramref name="value"/> marked as UTC (the database keeps UTC without saying so).
        /// </summary>
        public static DateTime SpecifyUTC(this DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        /// <summary>
        /// A time as a time field shows it (in the field's format, e.g. "h:mm a" where "a" is AM/PM) as the
        /// database keeps it: "HH:mm:ss".
        /// </summary>
        public static string ConvertFormTimeToFieldValue(string value, string format)
        {
            string dotNetFormat = string.IsNullOrEmpty(format) ? "HH:mm" : format.Replace("a", "tt");
            DateTime time = DateTime.ParseExact(value.Trim(), dotNetFormat, CultureInfo.InvariantCulture);
            return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The minutes from <paramref name="start"/> to <paramref name="end"/> less the Saturdays and Sundays
        /// between them.
        /// </summary>
        public static double DateDiffExcludingWeekends(DateTime start, DateTime end)
        {
            if (end <= start)
            {
                return 0;
            }
            double minutes = 0;
            DateTime cursor = start;
            while (cursor < end)
            {
                DateTime nextDay = cursor.Date.AddDays(1);
                DateTime until = nextDay < end ? nextDay : end;
                if (cursor.DayOfWeek != DayOfWeek.Saturday && cursor.DayOfWeek != DayOfWeek.Sunday)
                {
                    minutes += (until - cursor).TotalMinutes;
                }
                cursor = until;
            }
            return minutes;
        }
    }
}
