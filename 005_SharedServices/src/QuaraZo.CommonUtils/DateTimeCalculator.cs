using System;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// How long ago a moment was, as lists group their rows: seen in the user's time zone, from the calendar
    /// day, week and month of now.
    /// </summary>
    public enum AgoType
    {
        Today,
        Yesterday,
        ThisWeek,
        LastWeek,
        ThisMonth,
        Older
    }

    /// <summary>
    /// How long ago a moment was: its group (<see cref="AgoType"/>) and a text that says it
    /// (<see cref="AgoDetail"/>, as "5 minutes ago").
    /// </summary>
    public class Ago
    {
        public AgoType AgoType { get; set; }

        public string AgoDetail { get; set; }
    }

    /// <summary>
    /// Tells how long before <see cref="Baseline"/> (now) a moment was, for a user in the time zone
    /// <see cref="TimeZone"/> (a system time zone id).
    /// </summary>
    public class DateTimeCalculator
    {
        /// <summary>The moment the others are measured from (local or UTC, as its kind says).</summary>
        public DateTime Baseline { get; set; }

        /// <summary>The id of the user's time zone.</summary>
        public string TimeZone { get; set; }

        /// <summary>How long before <see cref="Baseline"/> the moment <paramref name="utcTime"/> (in UTC) was.</summary>
        public Ago CalculateAgoTypeOfUTCTime(DateTime utcTime)
        {
            TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrEmpty(TimeZone) ? "UTC" : TimeZone);
            DateTime baselineUtc = Baseline.Kind == DateTimeKind.Utc ? Baseline : Baseline.ToUniversalTime();
            utcTime = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);
            DateTime now = TimeZoneInfo.ConvertTimeFromUtc(baselineUtc, zone);
            DateTime then = TimeZoneInfo.ConvertTimeFromUtc(utcTime, zone);

            DateTime weekStart = now.Date.AddDays(-(int)now.DayOfWeek);
            AgoType type;
            if (then.Date >= now.Date)
            {
                type = AgoType.Today;
            }
            else if (then.Date == now.Date.AddDays(-1))
            {
                type = AgoType.Yesterday;
            }
            else if (then.Date >= weekStart)
            {
                type = AgoType.ThisWeek;
            }
            else if (then.Date >= weekStart.AddDays(-7))
            {
                type = AgoType.LastWeek;
            }
            else if (then.Year == now.Year && then.Month == now.Month)
            {
                type = AgoType.ThisMonth;
            }
            else
            {
                type = AgoType.Older;
            }

            return new Ago { AgoType = type, AgoDetail = Detail(baselineUtc - utcTime, then) };
        }

        private static string Detail(TimeSpan span, DateTime then)
        {
            if (span.TotalMinutes < 1)
            {
                return "just now";
            }
            if (span.TotalHours < 1)
            {
                return Count((int)span.TotalMinutes, "minute");
            }
            if (span.TotalDays < 1)
            {
                return Count((int)span.TotalHours, "hour");
            }
            if (span.TotalDays < 30)
            {
                return Count((int)span.TotalDays, "day");
            }
            return then.ToString("d");
        }

        private static string Count(int n, string unit)
        {
            return n + " " + unit + (n == 1 ? "" : "s") + " ago";
        }
    }
}
