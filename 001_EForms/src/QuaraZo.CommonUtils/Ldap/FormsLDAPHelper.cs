using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Where an LDAP server profile (cf_ldap_server_profiles) reaches its directory, and how its service account binds.
    /// </summary>
    public class FormsLDAPProfileInfo
    {
        public string LdapServer { get; set; }
        public int Port { get; set; }
        public string BaseDN { get; set; }
        public bool IsSSL { get; set; }
        public bool IsAnonymous { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Talks to one LDAP directory: checks a user's password, finds users by e-mail, and walks group memberships (nested groups too).
    /// </summary>
    public class FormsLDAPHelper : IDisposable
    {
        private const int LDAP_INVALID_CREDENTIALS = 49;
        private readonly FormsLDAPProfileInfo info;
        private LdapConnection connection;

        public FormsLDAPHelper(FormsLDAPProfileInfo info)
        {
            this.info = info;
        }

        /// <summary>The service account's connection, bound on first use.</summary>
        private LdapConnection Connection
        {
            get { return connection ?? (connection = Connect(info.User, info.Password, info.IsAnonymous)); }
        }

        private LdapConnection Connect(string dn, string password, bool anonymous)
        {
            var conn = new LdapConnection(new LdapDirectoryIdentifier(info.LdapServer, info.Port));
            conn.SessionOptions.ProtocolVersion = 3;
            conn.SessionOptions.SecureSocketLayer = info.IsSSL;
            conn.AuthType = anonymous ? AuthType.Anonymous : AuthType.Basic;
            try
            {
                if (anonymous)
                {
                    conn.Bind();
                }
                else
                {
                    conn.Bind(new NetworkCredential(dn, password));
                }
                return conn;
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        /// <summary>Whether the directory accepts the password of the user with that distinguished name.</summary>
        public bool Authenticate(string dn, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return false; // a bind without a password is an anonymous one: it proves nothing
            }
            try
            {
                using (Connect(dn, password, false))
                {
                    return true;
                }
            }
            catch (LdapException e) when (e.ErrorCode == LDAP_INVALID_CREDENTIALS)
            {
                return false;
            }
        }

        /// <summary>The distinguished name of the entry whose <paramref name="mailAttribute"/> is <paramref name="email"/>, or an empty string.</summary>
        public string GetDistinguishedNameByEmail(string mailAttribute, string email)
        {
            var entry = Search(info.BaseDN, "(" + mailAttribute + "=" + Escape(email) + ")", SearchScope.Subtree).FirstOrDefault();
            return entry == null ? "" : entry.DistinguishedName;
        }

        /// <summary>The security identifiers (objectSid, else the distinguished name) of the groups the entry belongs to, directly or through other groups.</summary>
        public List<string> GetGroupSidsWithNesting(string dn)
        {
            var sids = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<string>(new[] { dn });
            while (pending.Count > 0)
            {
                foreach (var group in Search(info.BaseDN, "(member=" + Escape(pending.Dequeue()) + ")", SearchScope.Subtree, "objectSid"))
                {
                    if (seen.Add(group.DistinguishedName))
                    {
                        var sid = group.Attributes["objectSid"];
                        sids.Add(sid != null && sid.Count > 0 ? new SecurityIdentifier((byte[])sid.GetValues(typeof(byte[]))[0], 0).Value : group.DistinguishedName);
                        pending.Enqueue(group.DistinguishedName);
                    }
                }
            }
            return sids;
        }

        /// <summary>The e-mail addresses (mail) of the users in the group with that distinguished name, through nested groups too.</summary>
        public List<string> GetMemberEmailsWithNesting(string groupDn)
        {
            var emails = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { groupDn };
            var pending = new Queue<string>(new[] { groupDn });
            while (pending.Count > 0)
            {
                var group = Search(pending.Dequeue(), "(objectClass=*)", SearchScope.Base, "member").FirstOrDefault();
                var members = group == null ? null : group.Attributes["member"];
                if (members == null)
                {
                    continue;
                }
                foreach (string memberDn in members.GetValues(typeof(string)))
                {
                    var member = seen.Add(memberDn) ? Search(memberDn, "(objectClass=*)", SearchScope.Base, "member", "mail").FirstOrDefault() : null;
                    if (member == null)
                    {
                        continue;
                    }
                    if (member.Attributes["member"] != null)
                    {
                        pending.Enqueue(memberDn);
                    }
                    else if (member.Attributes["mail"] != null)
                    {
                        emails.Add((string)member.Attributes["mail"].GetValues(typeof(string))[0]);
                    }
                }
            }
            return emails;
        }

        private IEnumerable<SearchResultEntry> Search(string baseDn, string filter, SearchScope scope, params string[] attributes)
        {
            var response = (SearchResponse)Connection.SendRequest(new SearchRequest(baseDn, filter, scope, attributes));
            return response.Entries.Cast<SearchResultEntry>();
        }

        /// <summary>A value escaped for an LDAP search filter (RFC 4515).</summary>
        private static string Escape(string value)
        {
            var escaped = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                escaped.Append("\\*()\0".IndexOf(c) >= 0 ? "\\" + ((int)c).ToString("x2") : c.ToString());
            }
            return escaped.ToString();
        }

        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }
    }
}
