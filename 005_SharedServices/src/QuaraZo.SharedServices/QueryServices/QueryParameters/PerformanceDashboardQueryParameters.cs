using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    /// <summary>Field selection of a dashboard query and its filter, parsed from the JSON the page sends.</summary>
    public class PerformanceDashboardQueryParameters : DCFieldsSelectorBase
    {
        public PerformanceDashboardFilter Filter { get; private set; }

        /// <param name="fields">The fields of the data contracts to fill ("all" for every one).</param>
        /// <param name="filter">The filter as JSON; its dates are in <paramref name="timeZone"/>.</param>
        /// <param name="timeZone">The time zone (id) of the user who sent the filter.</param>
        public PerformanceDashboardQueryParameters(string fields, string filter, string timeZone)
        {
            _FieldArrayStr = fields;
            Filter = ParsePerformanceDashboardFilter(new List<string> { filter }, timeZone, "UTC");
        }

        /// <summary>
        /// The filter the JSON texts make, each later one over the earlier ones, with its dates moved from
        /// <paramref name="fromTimeZone"/> to <paramref name="toTimeZone"/>; weekends count unless the filter says otherwise.
        /// </summary>
        public static PerformanceDashboardFilter ParsePerformanceDashboardFilter(List<string> filters, string fromTimeZone, string toTimeZone)
        {
            var result = new PerformanceDashboardFilter();
            foreach (var json in filters ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(json))
                {
                    JsonConvert.PopulateObject(json, result, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified });
                }
            }
            result.IncludeWeekends = result.IncludeWeekends ?? true;
            result.StartDateFrom = ConvertTime(result.StartDateFrom, fromTimeZone, toTimeZone);
            result.StartDateTo = ConvertTime(result.StartDateTo, fromTimeZone, toTimeZone);
            result.EndDateFrom = ConvertTime(result.EndDateFrom, fromTimeZone, toTimeZone);
            result.EndDateTo = ConvertTime(result.EndDateTo, fromTimeZone, toTimeZone);
            return result;
        }

        private static DateTime? ConvertTime(DateTime? date, string fromTimeZone, string toTimeZone)
        {
            if (!date.HasValue || fromTimeZone == toTimeZone)
            {
                return date;
            }
            return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(date.Value, DateTimeKind.Unspecified), fromTimeZone, toTimeZone);
        }
    }
}
