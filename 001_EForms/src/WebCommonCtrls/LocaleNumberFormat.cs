using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace WebCommonCtrls
{
    /// <summary>The number formats of the locales, as the browser's number fields show and read numbers.</summary>
    public static class LocaleNumberFormat
    {
        private static readonly string _Json = JsonConvert.SerializeObject(
            CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .GroupBy(c => c.Name.ToLowerInvariant())
                .ToDictionary(g => g.Key, g => new Dictionary<string, string>
                {
                    { "decimal", g.First().NumberFormat.NumberDecimalSeparator },
                    { "group", g.First().NumberFormat.NumberGroupSeparator }
                }));

        /// <summary>
        /// A JSON object from each locale name (lower case, as "en-us") to its decimal and group separators:
        /// {"en-us":{"decimal":".","group":","},"de-de":{"decimal":",","group":"."},...}.
        /// </summary>
        public static string LocaleToNumberFormatDictJson()
        {
            return _Json;
        }
    }
}
