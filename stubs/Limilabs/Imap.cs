// Stand-in for Limilabs Mail.dll (Limilabs.Client.IMAP), which no package registry here serves: an IMAP4rev1 client
// (RFC 3501) with the members the routing engine's email approval calls, over TCP and optionally SSL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Limilabs.Client;

namespace Limilabs.Client.IMAP
{
    /// <summary>A search criterion of the IMAP SEARCH command.</summary>
    public interface ICriterion
    {
        string ToImap();
    }

    /// <summary>A message flag, searchable as a criterion.</summary>
    public class Flag : ICriterion
    {
        private readonly string _criterion;
        private Flag(string criterion) { _criterion = criterion; }

        /// <summary>Messages not read yet.</summary>
        public static readonly Flag Unseen = new Flag("UNSEEN");

        public string ToImap() => _criterion;
    }

    /// <summary>Search criteria.</summary>
    public static class Expression
    {
        private class HeaderCriterion : ICriterion
        {
            public string Name;
            public string Value;
            public string ToImap() => "HEADER " + Name + " " + Imap.Quote(Value);
        }

        /// <summary>The message whose Message-ID header is <paramref name="messageId"/> (with or without angle brackets).</summary>
        public static ICriterion MessageId(string messageId)
        {
            string id = messageId.Trim();
            return new HeaderCriterion { Name = "Message-ID", Value = id.StartsWith("<") ? id : "<" + id + ">" };
        }
    }

    /// <summary>The selected folder.</summary>
    public class FolderStatus
    {
        public FolderStatus(string name, long messageCount)
        {
            Name = name;
            MessageCount = messageCount;
        }

        public string Name { get; }
        public long MessageCount { get; }
    }

    /// <summary>An IMAP client: connect, log in, select a folder, search it and fetch messages by UID.</summary>
    public class Imap : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private TcpClient _client;
        private Stream _stream;
        private int _tag;

        public SSLConfiguration SSLConfiguration { get; } = new SSLConfiguration();

        /// <summary>Raised for the server's certificate on an SSL connection; without a handler only a valid certificate is accepted.</summary>
        public event EventHandler<ServerCertificateValidateEventArgs> ServerCertificateValidate;

        public FolderStatus CurrentFolder { get; private set; }

        public void Connect(string host, int port, bool useSSL)
        {
            try
            {
                _client = new TcpClient(host, port);
                _stream = _client.GetStream();
                if (useSSL)
                {
                    var ssl = new SslStream(_stream, false, (sender, certificate, chain, errors) =>
                    {
                        var args = new ServerCertificateValidateEventArgs(certificate, chain, errors);
                        ServerCertificateValidate?.Invoke(this, args);
                        return args.IsValid;
                    });
                    ssl.AuthenticateAsClient(host, null, SSLConfiguration.EnabledSslProtocols, false);
                    _stream = ssl;
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException || ex is System.Security.Authentication.AuthenticationException)
            {
                Dispose();
                throw new ServerException(string.Format("Cannot connect to the IMAP server {0}:{1}: {2}", host, port, ex.Message), ex);
            }
            string greeting = ReadLine();
            if (!greeting.StartsWith("* OK", StringComparison.OrdinalIgnoreCase) && !greeting.StartsWith("* PREAUTH", StringComparison.OrdinalIgnoreCase))
            {
                throw new ServerException("The IMAP server refused the connection: " + greeting);
            }
        }

        public void ConnectSSL(string host)
        {
            Connect(host, 993, true);
        }

        /// <summary>Logs in with the user name and password (LOGIN).</summary>
        public void UseBestLogin(string user, string password)
        {
            Execute("LOGIN " + Quote(user) + " " + Quote(password));
        }

        /// <summary>Logs in as <paramref name="user"/> to the mailbox of <paramref name="authorizationIdentity"/> (SASL PLAIN).</summary>
        public void LoginPLAIN(string authorizationIdentity, string user, string password)
        {
            Authenticate("PLAIN", authorizationIdentity + "\0" + user + "\0" + password);
        }

        /// <summary>Logs in with an OAuth 2.0 access token (SASL XOAUTH2).</summary>
        public void LoginOAUTH2(string user, string accessToken)
        {
            Authenticate("XOAUTH2", "user=" + user + "\u0001auth=Bearer " + accessToken + "\u0001\u0001");
        }

        public void SelectInbox()
        {
            Select("INBOX");
            CurrentFolder = new FolderStatus("Inbox", CurrentFolder.MessageCount);
        }

        public void Select(string folder)
        {
            long exists = 0;
            foreach (string line in Execute("SELECT " + Quote(folder)))
            {
                string[] words = line.Split(' ');
                if (words.Length >= 3 && words[2].Equals("EXISTS", StringComparison.OrdinalIgnoreCase))
                {
                    long.TryParse(words[1], out exists);
                }
            }
            CurrentFolder = new FolderStatus(folder, exists);
        }

        /// <summary>The UIDs of the selected folder's messages that match.</summary>
        public List<long> Search(ICriterion criterion)
        {
            var uids = new List<long>();
            foreach (string line in Execute("UID SEARCH " + criterion.ToImap()))
            {
                if (line.StartsWith("* SEARCH", StringComparison.OrdinalIgnoreCase))
                {
                    uids.AddRange(line.Substring(8).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse));
                }
            }
            return uids;
        }

        public List<long> Search(Flag flag)
        {
            return Search((ICriterion)flag);
        }

        /// <summary>The whole message (eml) with this UID; the server marks it read.</summary>
        public byte[] GetMessageByUID(long uid)
        {
            byte[] message = null;
            Execute("UID FETCH " + uid + " (BODY[])", literal => message = message ?? literal);
            if (message == null)
            {
                throw new ServerException("The IMAP server has no message with UID " + uid);
            }
            return message;
        }

        /// <summary>Closes the selected folder (removing the messages marked deleted when <paramref name="expunge"/>) and logs out.</summary>
        public void Close(bool expunge)
        {
            try
            {
                if (expunge && CurrentFolder != null)
                {
                    Execute("CLOSE");
                    CurrentFolder = null;
                }
                Execute("LOGOUT");
            }
            finally
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _client?.Close();
            _stream = null;
            _client = null;
        }

        internal static string Quote(string value)
        {
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private void Authenticate(string mechanism, string response)
        {
            Execute("AUTHENTICATE " + mechanism, null, Convert.ToBase64String(Encoding.UTF8.GetBytes(response)));
        }

        /// <summary>
        /// Sends one command and reads up to its tagged answer: the untagged lines are returned, the literals
        /// ({n} and n bytes) handed to <paramref name="onLiteral"/>, a continuation ("+") answered with
        /// <paramref name="continuation"/>; an answer other than OK is a ServerException.
        /// </summary>
        private List<string> Execute(string command, Action<byte[]> onLiteral = null, string continuation = null)
        {
            if (_stream == null)
            {
                throw new ServerException("Not connected to an IMAP server.");
            }
            string tag = "A" + (++_tag);
            Write(tag + " " + command);
            var untagged = new List<string>();
            while (true)
            {
                string line = ReadLine();
                if (line.StartsWith("+"))
                {
                    if (continuation == null)
                    {
                        throw new ServerException("The IMAP server asked for more than was sent: " + line);
                    }
                    Write(continuation);
                    continuation = null;
                    continue;
                }
                if (line.StartsWith(tag + " "))
                {
                    string status = line.Substring(tag.Length + 1);
                    if (!status.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ServerException(status);
                    }
                    return untagged;
                }
                var full = new StringBuilder(line);
                while (line.EndsWith("}") && line.LastIndexOf('{') >= 0)
                {
                    int open = line.LastIndexOf('{');
                    int length = int.Parse(line.Substring(open + 1, line.Length - open - 2));
                    byte[] literal = ReadBytes(length);
                    onLiteral?.Invoke(literal);
                    line = ReadLine();
                    full.Append(line);
                }
                untagged.Add(full.ToString());
            }
        }

        private void Write(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        private string ReadLine()
        {
            var bytes = new List<byte>();
            while (true)
            {
                int b = _stream.ReadByte();
                if (b < 0)
                {
                    throw new ServerException("The IMAP server closed the connection.");
                }
                if (b == '\n')
                {
                    break;
                }
                if (b != '\r')
                {
                    bytes.Add((byte)b);
                }
            }
            return Latin1.GetString(bytes.ToArray());
        }

        private byte[] ReadBytes(int length)
        {
            var buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = _stream.Read(buffer, read, length - read);
                if (n <= 0)
                {
                    throw new ServerException("The IMAP server closed the connection.");
                }
                read += n;
            }
            return buffer;
        }
    }
}
