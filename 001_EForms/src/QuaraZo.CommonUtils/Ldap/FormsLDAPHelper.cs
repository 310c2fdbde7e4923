using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Principal;

namespace QuaraZo.CommonUtils
{
    /// <summary>Where a directory (LDAP) server is and how Forms binds to it.</summary>
    public class FormsLDAPProfileInfo
    {
        public string LdapServer { get; set; }
        /// <summary>The port; 0 for the default (636 over SSL, else 389).</summary>
        public int Port { get; set; }
        /// <summary>The base distinguished name that searches run under.</summary>
        public string BaseDN { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public bool IsSSL { get; set; }
        public bool IsAnonymous { get; set; }
    }

    /// <summary>
    /// Reads users and groups from a directory (LDAP) server over System.DirectoryServices.Protocols: binds with the
    /// profile's account (or anonymously), finds distinguished names, nested group SIDs and member e-mail addresses,
    /// and checks a user's password by binding as that user.
    /// </summary>
    public class FormsLDAPHelper : IDisposable
    {
        /// <summary>
        /// This matching rule makes member/memberOf filters follow nested groups to any depth
        /// (Active Directory's in-chain rule).
        /// </summary>
        private const string MatchingRuleInChain = "1.2.840.113556.1.4.1941";
        private readonly FormsLDAPProfileInfo _info;
        private LdapConnection _connection;

        public FormsLDAPHelper(FormsLDAPProfileInfo info)
        {
            _info = info;
        }

        private LdapConnection NewConnection(NetworkCredential credential, bool anonymous)
        {
            // Example: a port of 0 with IsSSL gives 636, and without it 389.
            int port = _info.Port != 0 ? _info.Port : (_info.IsSSL ? 636 : 389);
            var connection = new LdapConnection(new LdapDirectoryIdentifier(_info.LdapServer, port));
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.SecureSocketLayer = _info.IsSSL;
            // Basic is an LDAP simple bind of the DN and password.
            connection.AuthType = anonymous ? AuthType.Anonymous : AuthType.Basic;
            if (anonymous)
            {
                connection.Bind();
            }
            else
            {
                connection.Bind(credential);
            }
            return connection;
        }

        /// <summary>Binds to the server with the profile's account and checks that the base DN exists there.</summary>
        public void Connect()
        {
            // The first connection is reused until Dispose; calling Connect again does nothing.
            if (_connection != null)
            {
                return;
            }
            _connection = NewConnection(new NetworkCredential(_info.User, _info.Password), _info.IsAnonymous);
            try
            {
                // A base-scope read of the base DN makes a wrong DN fail here rather than in a
                // later search. The DN is added to the exception's Data, and "throw;" keeps the
                // original stack.
                _connection.SendRequest(new SearchRequest(_info.BaseDN, "(objectClass=*)", SearchScope.Base, "distinguishedName"));
            }
            catch (DirectoryOperationException e)
            {
                e.Data["InvalidBaseDN"] = _info.BaseDN;
                throw;
            }
        }

        private SearchResultEntryCollection Search(string filter, params string[] attributes)
        {
            Connect();
            var response = (SearchResponse)_connection.SendRequest(new SearchRequest(_info.BaseDN, filter, SearchScope.Subtree, attributes));
            return response.Entries;
        }

        /// <summary>Whether the password is the user's: a bind as the user succeeds.</summary>
        public bool Authenticate(string userDn, string password)
        {
            // This check must stay. A simple bind with a DN and an empty password is an
            // unauthenticated bind that servers may accept, so it would prove nothing.
            if (String.IsNullOrEmpty(password))
            {
                return false;
            }
            try
            {
                // The check uses its own connection, closed at once, so the shared one stays bound
                // to the profile's account.
                using (NewConnection(new NetworkCredential(userDn, password), false))
                {
                    return true;
                }
            }
            catch (LdapException e)
            {
                // Other errors, such as an unreachable server, propagate, so callers can tell them
                // from a wrong password.
                if (e.ErrorCode == 49) // invalid credentials
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>The DN of the entry whose <paramref name="emailAttribute"/> is <paramref name="email"/>, or "" when none is.</summary>
        public string GetDistinguishedNameByEmail(string emailAttribute, string email)
        {
            var entries = Search(String.Format("({0}={1})", emailAttribute, Escape(email)), "distinguishedName");
            // If several entries share the address, the first one returned is used.
            return entries.Count > 0 ? entries[0].DistinguishedName : "";
        }

        /// <summary>The SIDs of every group the user belongs to, directly or through nested groups.</summary>
        public List<string> GetGroupSidsWithNesting(string userDn)
        {
            var sids = new List<string>();
            foreach (SearchResultEntry entry in Search(String.Format("(&(objectClass=group)(member:{0}:={1}))", MatchingRuleInChain, Escape(userDn)), "objectSid"))
            {
                string sid = Sid(entry);
                if (sid != null)
                {
                    sids.Add(sid);
                }
            }
            return sids;
        }

        /// <summary>The SIDs of the group's members, directly or through nested groups.</summary>
        public List<string> GetMemeberSidsWithNesting(string groupDn)
        {
            var sids = new List<string>();
            foreach (SearchResultEntry entry in Search(String.Format("(memberOf:{0}:={1})", MatchingRuleInChain, Escape(groupDn)), "objectSid"))
            {
                string sid = Sid(entry);
                if (sid != null)
                {
                    sids.Add(sid);
                }
            }
            return sids;
        }

        /// <summary>The e-mail addresses of the group's members, directly or through nested groups.</summary>
        public List<string> GetMemberEmailsWithNesting(string groupDn)
        {
            var emails = new List<string>();
            foreach (SearchResultEntry entry in Search(String.Format("(&(mail=*)(memberOf:{0}:={1}))", MatchingRuleInChain, Escape(groupDn)), "mail"))
            {
                // The mail=* term makes sure the attribute is present; only its first value is
                // taken.
                emails.Add((string)entry.Attributes["mail"][0]);
            }
            return emails;
        }

        private static string Sid(SearchResultEntry entry)
        {
            var values = entry.Attributes["objectSid"];
            if (values == null || values.Count == 0)
            {
                return null;
            }
            // objectSid comes as bytes and is turned into its "S-1-…" string form. Any other form
            // falls back to its text.
            var bytes = values.GetValues(typeof(byte[]))[0] as byte[];
            return bytes != null ? new SecurityIdentifier(bytes, 0).Value : values[0].ToString();
        }

        /// <summary>Escapes a value for an LDAP search filter (RFC 4515).</summary>
        private static string Escape(string value)
        {
            // The backslash must be escaped first, or the escapes added after it would be doubled.
            // Example: "a*b" becomes "a\2ab".
            return (value ?? "").Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                // After Dispose, Connect opens and binds a new connection.
                _connection = null;
            }
        }
    }
}
