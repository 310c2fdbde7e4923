using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace WebCommonCtrls
{
    /// <summary>
    /// Text helpers of the web application: JSON of the data contract serializer, XML-safe text, host names,
    /// and the Content-Disposition header of downloads.
    /// </summary>
    public class StringUtility
    {
        private static readonly StringUtility _Current = new StringUtility();

        // "__type":"Name:#Namespace", as DataContractJsonSerializer writes for polymorphic members.
        private static readonly Regex JsonTypeMember = new Regex("\"__type\"\\s*:\\s*\"[^\"]*\"\\s*,?\\s*", RegexOptions.Compiled);

        /// <summary>
        /// The instance.
        /// </summary>
        public static StringUtility Current
        {
            get { return _Current; }
        }

        /// <summary>
        /// <paramref name="json"/> without the "__type" members that the data contract serializer writes.
        /// </summary>
        public static string RemoveJsonType(string json)
        {
            return json == null ? null : JsonTypeMember.Replace(json, string.Empty).Replace(",}", "}");
        }

        /// <summary>
        /// <paramref name="text"/> without the characters that XML 1.0 cannot hold.
        /// </summary>
        public static string GetValidXmlString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    sb.Append(c).Append(text[++i]);
                }
                else if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces each item of <paramref name="items"/> equal to <paramref name="oldValue"/> (ignoring case) by
        /// <paramref name="newValue"/>, in place.
        /// </summary>
        public static void ReplaceInArray(string[] items, string oldValue, string newValue)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (string.Equals(items[i]?.Trim(), oldValue, StringComparison.OrdinalIgnoreCase))
                {
                    items[i] = newValue;
                }
            }
        }

        /// <summary>
        /// <paramref name="host"/> without its port ("forms.example.com:8080" gives "forms.example.com"; an IPv6
        /// address in brackets keeps its brackets).
        /// </summary>
        public static string RemovePortFormHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return host;
            }
            int bracket = host.LastIndexOf(']');
            int colon = host.LastIndexOf(':');
            if (bracket >= 0)
            {
                return colon > bracket ? host.Substring(0, colon) : host;
            }
            // One colon: name and port; several: a bare IPv6 address.
            return colon >= 0 && host.IndexOf(':') == colon ? host.Substring(0, colon) : host;
        }

        /// <summary>
        /// The Content-Disposition header value for a download named <paramref name="fileName"/>: shown in the
        /// browser when <paramref name="inline"/>, else saved; the name encoded so that the browser keeps its
        /// characters (old Internet Explorer takes it URL-encoded, the others as RFC 6266 filename*).
        /// </summary>
        public string GetContentDispositionString(string fileName, HttpBrowserCapabilities browser, bool inline)
        {
            string disposition = inline ? "inline" : "attachment";
            string browserName = browser == null ? string.Empty : browser.Browser ?? string.Empty;
            if ((browserName == "IE" || browserName == "InternetExplorer") && browser.MajorVersion < 10)
            {
                return disposition + "; filename=" + HttpUtility.UrlPathEncode(fileName);
            }
            StringBuilder ascii = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                ascii.Append(c < 32 || c > 126 || c == '"' || c == '\\' ? '_' : c);
            }
            return disposition + "; filename=\"" + ascii + "\"; filename*=UTF-8''" + Uri.EscapeDataString(fileName);
        }
    

        /// <summary>
        /// The checked choices of a checkbox value (its choices as elements holding "checked", the other choice's text in
        /// _other_data, <paramref name="otherBlank"/> when that is empty); a plain value is its comma-separated parts.
        /// </summary>
        public static List<string> GetCheckboxValuesAsList(string value, string otherBlank)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new List<string>();
            }
            try
            {
                var root = System.Xml.Linq.XElement.Parse("<v>" + value + "</v>");
                if (root.HasElements)
                {
                    return root.Elements().Where(e => e.Name.LocalName != "_other_data" && e.Value == "checked")
                        .Select(e => e.Name.LocalName != "_other" ? e.Name.LocalName
                            : string.IsNullOrEmpty((string)root.Element("_other_data")) ? otherBlank : (string)root.Element("_other_data"))
                        .ToList();
                }
            }
            catch (System.Xml.XmlException)
            {
            }
            return value.Split(new[] { ", " }, StringSplitOptions.None).ToList();
        }

        /// <summary>The file names of an attachment value ("&lt;id&gt;1&lt;/id&gt;&lt;name&gt;a.pdf&lt;/name&gt;...").</summary>
        public static List<string> GetFileNames(string value)
        {
            return Regex.Matches(value ?? "", "<name>(.*?)</name>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }
}
}
