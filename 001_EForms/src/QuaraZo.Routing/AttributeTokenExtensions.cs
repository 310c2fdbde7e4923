using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using FormsResource.Properties;
using QuaraZo.EntityModels;
using QuaraZo.FormsModel.AttributeTokens;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The forms' token parsing beside AttributeToken's (part 005): the step tokens, the time zone of the current time, and
    /// the tokens of a cached form page. Its options' types stand in QuaraZo.FormsModel.AttributeTokens, which only the web
    /// application names (in the routing engine that namespace would hide FormsModel.*).
    /// </summary>
    public static class AttributeTokenExtensions
    {
        private static readonly Regex TokenPattern = new Regex(@"\{(/[^{}]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// <paramref name="template"/> with its tokens filled from <paramref name="input"/> (see the short form), not encoded:
        /// "{/_step_name}" and "{/_step_id}" from <paramref name="parseOptions"/>; the current date and time tokens only with
        /// <paramref name="parseCurrentDateTime"/>, in <paramref name="Tz"/> unless <paramref name="convertToLocalDateTime"/> is
        /// DoNotConvert or <paramref name="skipConvertTimezone"/>; of a repeating variable, its first value only with
        /// <paramref name="parseFirstMemberFromArray"/>.
        /// </summary>
        public static string ParseTokensDecoded(this AttributeToken parser, XmlDocument input, string template, cf_users user, bool isLocalUser, string Tz,
            int parsingDependencyLevel, ConvertToLocalDateFormat convertToLocalDateTime, bool parseNamespace, bool parseConcatArray,
            object completeFormFields, bool parseFirstMemberFromArray, ParseTokenOptions parseOptions, bool retainCurrentUserToken,
            bool parseCurrentDateTime, int parsingFormulaDependencyLevel, bool skipConvertTimezone, bool errorDefaultEmptyForSwitch,
            AttributeTokenParsingInfo attributeTokenParsingInfo = null)
        {
            return Parse(input, template, Tz, convertToLocalDateTime, parseFirstMemberFromArray, parseOptions, parseCurrentDateTime, skipConvertTimezone, v => v);
        }

        /// <summary>ParseTokensDecoded with each value HTML-encoded (the text is shown as HTML).</summary>
        public static string ParseTokensEncoded(this AttributeToken parser, XmlDocument input, string template, cf_users user, bool isLocalUser, string Tz,
            int parsingDependencyLevel, ConvertToLocalDateFormat convertToLocalDateTime, bool parseNamespace, bool parseConcatArray,
            object completeFormFields, bool parseFirstMemberFromArray, ParseTokenOptions parseOptions, bool retainCurrentUserToken,
            bool parseCurrentDateTime, int parsingFormulaDependencyLevel, bool skipConvertTimezone, bool errorDefaultEmptyForSwitch,
            AttributeTokenParsingInfo attributeTokenParsingInfo = null)
        {
            return Parse(input, template, Tz, convertToLocalDateTime, parseFirstMemberFromArray, parseOptions, parseCurrentDateTime, skipConvertTimezone, HttpUtility.HtmlEncode);
        }

        /// <summary>
        /// The thank-you page's form of ParseTokensDecoded: <paramref name="template"/> with its tokens filled from
        /// <paramref name="input"/>, the current date and time tokens in <paramref name="userTimeZone"/> as
        /// <paramref name="convertToLocalDateFormatType"/> asks, the step tokens from <paramref name="attributeTokenParsingInfo"/>,
        /// cut to <paramref name="maxLength"/> characters (-1: not cut).
        /// </summary>
        public static string ParseTokensDecoded(this AttributeToken parser, XmlDocument input, string template, cf_users user, bool isLocalUser, string userTimeZone,
            int maxLength, ConvertToLocalDateFormat convertToLocalDateFormatType, object storedValues, bool hideEmptyMapTokens, bool useHtmlTimeZoneAttributes,
            List<cf_fields> fieldsList, bool decodePermittedHtml, bool allowMergeTags, AttributeTokenParsingInfo attributeTokenParsingInfo = null)
        {
            return Cut(Parse(input, template, userTimeZone, convertToLocalDateFormatType, false, StepOptions(attributeTokenParsingInfo), true, false, v => v), maxLength);
        }

        /// <summary>The thank-you page's ParseTokensDecoded with each value HTML-encoded.</summary>
        public static string ParseTokensEncoded(this AttributeToken parser, XmlDocument input, string template, cf_users user, bool isLocalUser, string userTimeZone,
            int maxLength, ConvertToLocalDateFormat convertToLocalDateFormatType, object storedValues, bool hideEmptyMapTokens, bool useHtmlTimeZoneAttributes,
            List<cf_fields> fieldsList, bool decodePermittedHtml, bool allowMergeTags, AttributeTokenParsingInfo attributeTokenParsingInfo = null)
        {
            return Cut(Parse(input, template, userTimeZone, convertToLocalDateFormatType, false, StepOptions(attributeTokenParsingInfo), true, false, HttpUtility.HtmlEncode), maxLength);
        }

        private static ParseTokenOptions StepOptions(AttributeTokenParsingInfo info)
        {
            return info == null || info.StepId == 0 ? null : new ParseTokenOptions { StepId = info.StepId, StepName = info.StepName };
        }

        private static string Cut(string text, int maxLength)
        {
            return maxLength >= 0 && text != null && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        /// <summary>
        /// A form page kept in the cache with the parts that differ for each showing filled in: the draft, honeypot, payment
        /// and reCAPTCHA parts, the page's unique id, the signed-in user's SID and e-mail, the Forms server and the file extensions.
        /// </summary>
        public static string ReplaceCachedTokens(this AttributeToken parser, string draftHtml, string honeypotHtml, cf_users user, string paymentHtml, string reCaptchaHtml,
            string uniqueId, string cachedPage, string formsServerUrl, string blockedFileExtension, string allowedFileExtension)
        {
            if (string.IsNullOrEmpty(cachedPage))
            {
                return cachedPage ?? string.Empty;
            }
            return cachedPage
                .Replace(NoTranslate.STR_TOKEN_DRAFT_HTML, draftHtml ?? "")
                .Replace(NoTranslate.STR_TOKEN_HONEYPOT, honeypotHtml ?? "")
                .Replace(NoTranslate.STR_TOKEN_PAYMENT_HTML, paymentHtml ?? "")
                .Replace(NoTranslate.STR_TOKEN_RECAPTCHA, reCaptchaHtml ?? "")
                .Replace(NoTranslate.STR_TOKEN_UNIQUE, uniqueId ?? NoTranslate.STR_TOKEN_UNIQUE)
                .Replace(NoTranslate.STR_TOKEN_LOGON_USER_SID, user == null ? NoTranslate.STR_TOKEN_LOGON_USER_SID : HttpUtility.HtmlEncode(user.sid))
                .Replace(NoTranslate.STR_TOKEN_LOGON_EMAIL, user == null ? NoTranslate.STR_TOKEN_LOGON_EMAIL : HttpUtility.HtmlEncode(user.email ?? ""))
                .Replace("{/" + NoTranslate.STR_XPATH_FORMS_SERVER + "}", formsServerUrl ?? "")
                .Replace(NoTranslate.STR_TOKEN_BLOCKED_FILE_EXTENSION, blockedFileExtension ?? "")
                .Replace(NoTranslate.STR_TOKEN_ALLOWED_FILE_EXTENSION, allowedFileExtension ?? "");
        }

        private static string Parse(XmlDocument input, string template, string tz, ConvertToLocalDateFormat convert, bool firstOnly,
            ParseTokenOptions options, bool parseCurrentDateTime, bool skipConvertTimezone, Func<string, string> encode)
        {
            if (string.IsNullOrEmpty(template))
            {
                return template ?? string.Empty;
            }
            DateTime now = DateTime.UtcNow;
            string zoneName = "UTC";
            if (convert != ConvertToLocalDateFormat.DoNotConvert && !skipConvertTimezone && !string.IsNullOrEmpty(tz))
            {
                try
                {
                    TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(tz);
                    now = TimeZoneInfo.ConvertTimeFromUtc(now, zone);
                    zoneName = zone.IsDaylightSavingTime(now) ? zone.DaylightName : zone.StandardName;
                }
                catch (TimeZoneNotFoundException)
                {
                }
            }
            return TokenPattern.Replace(template, match =>
            {
                string path = match.Groups[1].Value;
                switch (path)
                {
                    case "/_step_name":
                        return options == null ? match.Value : encode(options.StepName ?? "");
                    case "/_step_id":
                        return options == null ? match.Value : options.StepId.ToString(CultureInfo.InvariantCulture);
                    case "/_current_date":
                    case "/_current_time":
                    case "/_current_datetime":
                        if (!parseCurrentDateTime)
                        {
                            return match.Value;
                        }
                        string value = path == "/_current_date" ? now.ToShortDateString()
                            : path == "/_current_time" || convert == ConvertToLocalDateFormat.Time ? now.ToShortTimeString()
                            : convert == ConvertToLocalDateFormat.COMBINED ? now.ToString(CultureInfo.CurrentCulture) : now.ToString("g");
                        return encode(convert == ConvertToLocalDateFormat.UseTimeZoneCode && path != "/_current_date" ? value + " " + zoneName : value);
                }
                XmlNodeList nodes;
                try
                {
                    nodes = input?.SelectNodes(path);
                }
                catch (System.Xml.XPath.XPathException)
                {
                    nodes = null;
                }
                IEnumerable<string> values = nodes == null ? Enumerable.Empty<string>() : nodes.Cast<XmlNode>().Select(n => n.InnerText);
                return encode(firstOnly ? values.FirstOrDefault() ?? "" : string.Join(", ", values));
            });
        }
    }
}
