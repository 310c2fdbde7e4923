using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Fills the tokens of a text (a title, a message, an address) from an instance's data: "{/dataset/name}" (a path in
    /// the data document, the values of a repeating variable joined by ", "), "{/_current_date}", "{/_current_time}",
    /// "{/_current_datetime}" (now, in the time zone given).
    /// </summary>
    public class AttributeToken
    {
        private static readonly Regex TokenPattern = new Regex(@"\{(/[^{}]+)\}", RegexOptions.Compiled);

        public static AttributeToken Current { get; } = new AttributeToken();

        /// <summary>
        /// The text <paramref name="template"/> with its tokens filled from <paramref name="input"/>, not encoded. Dates of
        /// the current-time tokens are in the time zone <paramref name="tz"/> (a Windows time zone id) when
        /// <paramref name="convertDateTimeToLocalTimezone"/>, else UTC; an unknown token becomes empty.
        /// </summary>
        public string ParseTokensDecoded(XmlDocument input, string template, cf_users user, bool isLocalUser, string tz,
            bool convertDateTimeToLocalTimezone = false, bool ignoreOptions = false)
        {
            if (string.IsNullOrEmpty(template))
            {
                return template ?? string.Empty;
            }
            DateTime now = DateTime.UtcNow;
            if (convertDateTimeToLocalTimezone && !string.IsNullOrEmpty(tz))
            {
                try
                {
                    now = TimeZoneInfo.ConvertTimeFromUtc(now, TimeZoneInfo.FindSystemTimeZoneById(tz));
                }
                catch (TimeZoneNotFoundException)
                {
                }
            }
            return TokenPattern.Replace(template, match =>
            {
                switch (match.Groups[1].Value)
                {
                    case "/_current_date": return now.ToShortDateString();
                    case "/_current_time": return now.ToShortTimeString();
                    case "/_current_datetime": return now.ToString("g");
                }
                XmlNodeList nodes;
                try
                {
                    nodes = input?.SelectNodes(match.Groups[1].Value);
                }
                catch (System.Xml.XPath.XPathException)
                {
                    nodes = null;
                }
                return nodes == null ? string.Empty : string.Join(", ", nodes.Cast<XmlNode>().Select(n => n.InnerText));
            });
        }

        /// <summary>ParseTokensDecoded with each value HTML-encoded (the text is shown or mailed as HTML).</summary>
        public string ParseTokensEncoded(XmlDocument input, string template, cf_users user, bool isLocalUser, string tz,
            bool convertDateTimeToLocalTimezone = false, bool ignoreOptions = false)
        {
            XmlDocument encoded = input == null ? null : (XmlDocument)input.CloneNode(true);
            if (encoded != null)
            {
                foreach (XmlText text in encoded.SelectNodes("//text()").Cast<XmlNode>().OfType<XmlText>().ToList())
                {
                    text.Value = System.Web.HttpUtility.HtmlEncode(text.Value);
                }
            }
            return ParseTokensDecoded(encoded, template, user, isLocalUser, tz, convertDateTimeToLocalTimezone, ignoreOptions);
        }
    }
}
