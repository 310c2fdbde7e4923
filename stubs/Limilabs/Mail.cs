// Stand-in for Limilabs Mail.dll (Limilabs.Mail), which no package registry here serves: a mail read from its
// eml bytes (RFC 5322 headers, MIME parts, quoted-printable and base64), with the members the routing engine's
// email approval calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Limilabs.Mail.Headers;

namespace Limilabs.Mail.Headers
{
    /// <summary>A mailbox of an address header.</summary>
    public class MailBox
    {
        public MailBox(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public string Address { get; }
        public string Name { get; }
    }
}

namespace Limilabs.Mail
{
    /// <summary>A mail message.</summary>
    public interface IMail
    {
        /// <summary>All headers by name (case-insensitive), unfolded.</summary>
        NameValueCollection Headers { get; }
        IList<MailBox> From { get; }
        /// <summary>The Sender header's mailbox, or the first of From when there is none.</summary>
        MailBox Sender { get; }
        /// <summary>The message ids of the References header, without angle brackets.</summary>
        IList<string> References { get; }
        /// <summary>The plain text body (of the first text/plain part; an HTML-only body without its tags).</summary>
        string GetBodyAsText();
    }

    /// <summary>Builds mails.</summary>
    public class MailBuilder
    {
        public IMail CreateFromEml(byte[] eml)
        {
            return new Mail(Encoding.GetEncoding("ISO-8859-1").GetString(eml));
        }
    }

    internal class Mail : IMail
    {
        private readonly string _body;

        public Mail(string eml)
        {
            Headers = Mime.ReadHeaders(eml, out string body);
            _body = body;
            From = Mime.ParseAddresses(Headers["From"]);
            Sender = Mime.ParseAddresses(Headers["Sender"]).FirstOrDefault() ?? From.FirstOrDefault();
            References = Regex.Matches(Headers["References"] ?? "", "<([^>]*)>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        public NameValueCollection Headers { get; }
        public IList<MailBox> From { get; }
        public MailBox Sender { get; }
        public IList<string> References { get; }

        public string GetBodyAsText()
        {
            string text = Mime.FindText(Headers, _body, "text/plain");
            if (text == null)
            {
                string html = Mime.FindText(Headers, _body, "text/html") ?? "";
                html = Regex.Replace(html, @"<(br|/p|/div)[^>]*>", "\n", RegexOptions.IgnoreCase);
                text = System.Net.WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
            }
            return text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }
    }

    internal static class Mime
    {
        /// <summary>The headers (unfolded) of an entity; <paramref name="body"/> is what follows the blank line.</summary>
        public static NameValueCollection ReadHeaders(string entity, out string body)
        {
            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            int end = entity.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int separator = 4;
            int lfEnd = entity.IndexOf("\n\n", StringComparison.Ordinal);
            if (end < 0 || (lfEnd >= 0 && lfEnd < end))
            {
                end = lfEnd;
                separator = 2;
            }
            string head = end < 0 ? entity : entity.Substring(0, end);
            body = end < 0 ? "" : entity.Substring(end + separator);
            foreach (string line in Regex.Replace(head, @"\r?\n[ \t]+", " ").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }
            }
            return headers;
        }

        public static List<MailBox> ParseAddresses(string value)
        {
            var mailboxes = new List<MailBox>();
            if (!string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    var addresses = new MailAddressCollection();
                    addresses.Add(value);
                    mailboxes.AddRange(addresses.Select(a => new MailBox(a.Address, a.DisplayName)));
                }
                catch (FormatException)
                {
                    mailboxes.AddRange(Regex.Matches(value, @"[^\s<>,;""]+@[^\s<>,;""]+").Cast<Match>().Select(m => new MailBox(m.Value, "")));
                }
            }
            return mailboxes;
        }

        /// <summary>The decoded text of the first part of <paramref name="mediaType"/> in the entity, or null.</summary>
        public static string FindText(NameValueCollection headers, string body, string mediaType)
        {
            string contentType = headers["Content-Type"] ?? "text/plain";
            if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                string boundary = Parameter(contentType, "boundary");
                if (boundary == null)
                {
                    return null;
                }
                foreach (string part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
                {
                    if (part.StartsWith("--"))
                    {
                        break;
                    }
                    var partHeaders = ReadHeaders(part.TrimStart('\r', '\n'), out string partBody);
                    string text = FindText(partHeaders, partBody, mediaType);
                    if (text != null)
                    {
                        return text;
                    }
                }
                return null;
            }
            if (!contentType.StartsWith(mediaType, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            Encoding charset;
            try
            {
                charset = Encoding.GetEncoding(Parameter(contentType, "charset") ?? "us-ascii");
            }
            catch (ArgumentException)
            {
                charset = Encoding.UTF8;
            }
            string transferEncoding = (headers["Content-Transfer-Encoding"] ?? "").Trim().ToLowerInvariant();
            byte[] bytes;
            if (transferEncoding == "base64")
            {
                bytes = Convert.FromBase64String(Regex.Replace(body, @"[^A-Za-z0-9+/=]", ""));
            }
            else if (transferEncoding == "quoted-printable")
            {
                bytes = DecodeQuotedPrintable(body);
            }
            else
            {
                bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(body);
            }
            return charset.GetString(bytes);
        }

        private static string Parameter(string headerValue, string name)
        {
            Match match = Regex.Match(headerValue, ";\\s*" + name + "\\s*=\\s*(\"([^\"]*)\"|[^;\\s]+)", RegexOptions.IgnoreCase);
            return match.Success ? (match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value) : null;
        }

        private static byte[] DecodeQuotedPrintable(string text)
        {
            text = Regex.Replace(text, "=\r?\n", "");
            var bytes = new List<byte>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    bytes.Add((byte)text[i]);
                }
            }
            return bytes.ToArray();
        }
    }
}
