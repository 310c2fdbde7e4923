using System;
using System.Linq;
using QuaraZo.CommonUtils;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>The named date range of a dashboard filter (the description of a <see cref="DateRangeType"/>).</summary>
    public class DateFilter
    {
        public string DateRangeStr { get; set; }

        /// <summary>The date range whose description is <paramref name="dateRangeStr"/> (any case); an unknown one throws.</summary>
        public DateRangeType ParseDateProperty(string dateRangeStr)
        {
            return Enum.GetValues(typeof(DateRangeType)).Cast<DateRangeType>()
                .First(r => string.Equals(r.GetDescriptionFromEnumValue(), dateRangeStr, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Where the named date range starts, at <paramref name="localNow"/> (a time in the range's time zone): today, this
        /// week (from Sunday), this month, the last 7 or 30 days (today included); null for none or a period comparison.
        /// </summary>
        public DateTime? GetDateRangeStart(DateTime localNow)
        {
            if (string.IsNullOrEmpty(DateRangeStr))
            {
                return null;
            }
            switch (ParseDateProperty(DateRangeStr))
            {
                case DateRangeType.Today: return localNow.Date;
                case DateRangeType.Week: return localNow.Date.AddDays(-(int)localNow.DayOfWeek);
                case DateRangeType.Month: return new DateTime(localNow.Year, localNow.Month, 1);
                case DateRangeType.Last7Days: return localNow.Date.AddDays(-6);
                case DateRangeType.Last30Days: return localNow.Date.AddDays(-29);
                default: return null;
            }
        }
    }
}
