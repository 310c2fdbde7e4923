using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Threading;
using System.Web;

namespace FormsResource.Properties
{
    /// <summary>
    /// The localization helpers of the product: the date and time formats of a culture (which the
    /// application settings may override) and the script that hands the <see cref="Resources"/> strings
    /// to the browser.
    /// </summary>
    public static class Localization
    {
        /// <summary>The application setting that overrides the date format.</summary>
        public const string DefaultDateFormatKey = "DefaultDateFormat";

        /// <summary>The application setting that overrides the date and time format.</summary>
        public const string DefaultDateTimeFormatKey = "DefaultDateTimeFormat";

        /// <summary>The application setting that overrides the time format.</summary>
        public const string DefaultTimeFormatKey = "DefaultTimeFormat";

        /// <summary>The query string parameter of the localization script that names its culture.</summary>
        public const string LanguageParameter = "lang";

        /// <summary>
        /// Returns the culture that dates and numbers are shown in: the current thread's culture.
        /// </summary>
        public static CultureInfo GetCurrentCulturalInfo()
        {
            return Thread.CurrentThread.CurrentCulture;
        }

        /// <summary>
        /// Returns the .NET date format for <paramref name="culture"/>: the "DefaultDateFormat" application
        /// setting when it is set, else the culture's short date pattern.
        /// </summary>
        public static string RetrieveDateFormat(CultureInfo culture, NameValueCollection appSettings)
        {
            string configured = ConfiguredFormat(appSettings, DefaultDateFormatKey);
            return configured ?? (culture ?? CultureInfo.CurrentCulture).DateTimeFormat.ShortDatePattern;
        }

        /// <summary>
        /// Returns the .NET time format for <paramref name="culture"/>: the "DefaultTimeFormat" application
        /// setting when it is set, else the culture's short time pattern.
        /// </summary>
        public static string RetrieveTimeFormat(CultureInfo culture, NameValueCollection appSettings)
        {
            string configured = ConfiguredFormat(appSettings, DefaultTimeFormatKey);
            return configured ?? (culture ?? CultureInfo.CurrentCulture).DateTimeFormat.ShortTimePattern;
        }

        /// <summary>
        /// Returns the .NET date and time format for <paramref name="culture"/>: the "DefaultDateTimeFormat"
        /// application setting when it is set, else the date format and the time format.
        /// </summary>
        public static string RetrieveDateTimeFormat(CultureInfo culture, NameValueCollection appSettings)
        {
            string configured = ConfiguredFormat(appSettings, DefaultDateTimeFormatKey);
            return configured ?? RetrieveDateFormat(culture, appSettings) + " " + RetrieveTimeFormat(culture, appSettings);
        }

        /// <summary>
        /// Returns the date and time format of the current culture (<see cref="GetCurrentCulturalInfo"/>).
        /// </summary>
        public static string RetrieveCurrentDateTimeFormat(NameValueCollection appSettings)
        {
            return RetrieveDateTimeFormat(GetCurrentCulturalInfo(), appSettings);
        }

        /// <summary>
        /// Converts a date format as the settings and the browser write it (moment.js style: "YYYY",
        /// "DD", "a") to the .NET one ("yyyy", "dd", "tt").
        /// </summary>
        public static string ToDotNetFormat(string format)
        {
            return string.IsNullOrEmpty(format) ? format : format.Replace('D', 'd').Replace('Y', 'y').Replace("a", "tt");
        }

        /// <summary>
        /// Returns the culture that the localization script is asked for: the "lang" query string
        /// parameter (e.g. "fr-CA" or "fr-CA.js"), else the current UI culture.
        /// </summary>
        public static CultureInfo GetRequestedCulture(HttpRequest request)
        {
            string lang = request == null ? null : request.QueryString[LanguageParameter];
            if (!string.IsNullOrEmpty(lang))
            {
                if (lang.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
                {
                    lang = lang.Substring(0, lang.Length - 3);
                }
                try
                {
                    return CultureInfo.GetCultureInfo(lang.Trim());
                }
                catch (CultureNotFoundException)
                {
                }
            }
            return Thread.CurrentThread.CurrentUICulture;
        }

        /// <summary>
        /// Returns every string of <see cref="Resources"/> in <paramref name="culture"/> (with the
        /// neutral text where the culture has none), by name.
        /// </summary>
        public static SortedDictionary<string, string> GetStrings(CultureInfo culture)
        {
            var strings = new SortedDictionary<string, string>(StringComparer.Ordinal);
            ResourceSet neutral = Resources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true);
            if (neutral == null)
            {
                return strings;
            }
            foreach (DictionaryEntry entry in neutral)
            {
                string name = entry.Key as string;
                if (name == null || !(entry.Value is string))
                {
                    continue;
                }
                strings[name] = Resources.ResourceManager.GetString(name, culture) ?? (string)entry.Value;
            }
            return strings;
        }

        /// <summary>
        /// Builds the localization script: the <see cref="Resources"/> strings of <paramref name="culture"/>
        /// as a JavaScript object, a function named <paramref name="localizeFunctionName"/> that returns
        /// the string of a name with its {0}, {1}, ... replaced by the further arguments (the name itself
        /// when no string has it), then <paramref name="numberFormatDictionary"/> as it is.
        /// </summary>
        public static string BuildScript(CultureInfo culture, string localizeFunctionName, string numberFormatDictionary)
        {
            string functionName = string.IsNullOrEmpty(localizeFunctionName) ? "localize" : localizeFunctionName;
            StringBuilder sb = new StringBuilder(64 * 1024);
            sb.Append("var localizedStrings = {");
            bool first = true;
            foreach (KeyValuePair<string, string> pair in GetStrings(culture))
            {
                sb.Append(first ? "\n" : ",\n");
                sb.Append(HttpUtility.JavaScriptStringEncode(pair.Key, true));
                sb.Append(": ");
                sb.Append(HttpUtility.JavaScriptStringEncode(pair.Value, true));
                first = false;
            }
            sb.Append("\n};\n");
            sb.Append("var localizedCulture = ").Append(HttpUtility.JavaScriptStringEncode(culture.Name, true)).Append(";\n");
            sb.Append("function ").Append(functionName).Append("(name) {\n");
            sb.Append("    var text = localizedStrings.hasOwnProperty(name) ? localizedStrings[name] : name;\n");
            sb.Append("    for (var i = 1; i < arguments.length; i++) {\n");
            sb.Append("        text = text.split('{' + (i - 1) + '}').join(arguments[i]);\n");
            sb.Append("    }\n");
            sb.Append("    return text;\n");
            sb.Append("}\n");
            if (!string.IsNullOrEmpty(numberFormatDictionary))
            {
                sb.Append(numberFormatDictionary).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Answers the request for the localization script (LocalizationScript.ashx): writes the script
        /// of <see cref="BuildScript"/> for the requested culture (<see cref="GetRequestedCulture"/>).
        /// </summary>
        /// <param name="context">The request's context.</param>
        /// <param name="localizeFunctionName">The name of the script's localize function.</param>
        /// <param name="numberFormatDictionary">A script that declares the number formats, written as it is.</param>
        public static void PopulateResponse(HttpContext context, string localizeFunctionName, string numberFormatDictionary)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            CultureInfo culture = GetRequestedCulture(context.Request);
            HttpResponse response = context.Response;
            response.ContentType = "application/javascript";
            response.ContentEncoding = Encoding.UTF8;
            response.Cache.SetCacheability(HttpCacheability.Public);
            response.Cache.SetExpires(DateTime.UtcNow.AddDays(1));
            response.Cache.VaryByParams[LanguageParameter] = true;
            response.Write(BuildScript(culture, localizeFunctionName, numberFormatDictionary));
        }

        private static string ConfiguredFormat(NameValueCollection appSettings, string key)
        {
            string value = appSettings == null ? null : appSettings[key];
            return string.IsNullOrWhiteSpace(value) ? null : ToDotNetFormat(value.Trim());
        }
    }
}
