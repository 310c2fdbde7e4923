// Stand-in for the account types of the maker's document repository client (Obnevio.RepositoryAccess: users,
// groups and the accounts linked to them), which cannot be had here. Resolving accounts asks the repository
// server through the session, which fails here (see Session). Written from the callers in part 001
// (the named-user session's sign-in, group expansion and account attributes).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>The kinds of account a repository knows.</summary>
    public enum TrusteeType
    {
        RepositoryAccount,
        WindowsAccount,
        LdapAccount
    }

    /// <summary>A list of SIDs.</summary>
    public class SecurityIdentifierCollection : Collection<SecurityIdentifier>
    {
    }

    /// <summary>An account (user or group) of the repository, by name or by SID.</summary>
    public class AccountReference
    {
        public AccountReference(string accountName, Session session)
        {
            Session = session;
            AccountName = accountName;
            Sid = session.Request<SecurityIdentifier>("look up account '" + accountName + "'");
        }

        public AccountReference(SecurityIdentifier sid, Session session)
        {
            Session = session;
            Sid = sid;
            AccountName = session.Request<string>("look up account " + sid);
        }

        public Session Session { get; private set; }

        /// <summary>The account's name (DOMAIN\name for a Windows account).</summary>
        public string AccountName { get; private set; }

        /// <summary>The readable name of an LDAP account.</summary>
        public string LdapFriendlyName { get; set; }

        public TrusteeType TrusteeType { get; set; }

        /// <summary>True for a user, false for a group.</summary>
        public bool IsUser { get; set; }

        private SecurityIdentifier Sid { get; set; }

        public SecurityIdentifier ToSecurityIdentifier()
        {
            return Sid;
        }
    }

    /// <summary>An account of the repository, as read from the server.</summary>
    public class AccountInfo
    {
        public string Name { get; set; }

        /// <summary>The session the account was read through.</summary>
        public Session Session { get; set; }
    }

    /// <summary>A group of the repository, as read from the server.</summary>
    public class GroupInfo : AccountInfo
    {
        private readonly List<AccountReference> members = new List<AccountReference>();
        private readonly SecurityIdentifierCollection linkedAccounts = new SecurityIdentifierCollection();

        /// <summary>The group's members (users and groups).</summary>
        public IList<AccountReference> Members { get { return members; } }

        /// <summary>The Windows or LDAP accounts linked to the group.</summary>
        public SecurityIdentifierCollection LinkedAccounts { get { return linkedAccounts; } }
    }

    /// <summary>Reads accounts of a repository.</summary>
    public static class Account
    {
        /// <summary>The account of the given name (a GroupInfo for a group).</summary>
        public static AccountInfo GetInfo(string accountName, Session session)
        {
            return session.Request<AccountInfo>("read account '" + accountName + "'");
        }

        /// <summary>The value of the named attribute of the account (an empty string when it has none).</summary>
        public static string GetAttribute(string accountName, string attributeName, Session session)
        {
            return session.Request<string>("read attribute '" + attributeName + "' of account '" + accountName + "'");
        }

        /// <summary>Sets the named attribute of the account.</summary>
        public static void SetAttribute(string accountName, string attributeName, string value, Session session)
        {
            session.Request<object>("set attribute '" + attributeName + "' of account '" + accountName + "'");
        }
    }
}
