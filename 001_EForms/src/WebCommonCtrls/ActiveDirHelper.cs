using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace WebCommonCtrls
{
    /// <summary>A user's name and e-mail address in the Active Directory.</summary>
    public class ActiveDirInfo
    {
        public string UserName { get; set; }
        public string UserEmail { get; set; }
    }

    /// <summary>Looks up Windows accounts (users, groups and their members) in an Active Directory.</summary>
    public interface IActiveDirHelper
    {
        /// <summary>The distinguished names of the members of the group "DOMAIN\group" (null when there is no such group).</summary>
        string[] GetMembersOfGroup(string fullGroupName);

        /// <summary>The account name (sAMAccountName) of the object with the distinguished name.</summary>
        string GetSAMAccountNameByUserDN(string userDN);

        /// <summary>
        /// "DOMAIN\name" of the user "DOMAIN\name", or of each user in the group "DOMAIN\name" (nested groups included);
        /// <paramref name="domainName"/> is set to the account's domain.
        /// </summary>
        string[] GetSAMAccountOfDomainUserOrMemberOfDomainGroup(string accountName, ref string domainName);

        /// <summary>The e-mail address of the user "DOMAIN\name" (empty when it has none).</summary>
        string GetEmailByUser(string userName);
    }

    /// <summary>
    /// <see cref="IActiveDirHelper"/> over LDAP (System.DirectoryServices) from the directory entry of the configured
    /// Active Directory string (an LDAP path, as "LDAP://dc.example.com/DC=example,DC=com").
    /// </summary>
    public class ActiveDirHelper : IActiveDirHelper
    {
        private readonly string _LdapPath;

        public ActiveDirHelper(string ldapPath)
        {
            _LdapPath = ldapPath;
        }

        public string[] GetMembersOfGroup(string fullGroupName)
        {
            SearchResult group = FindOne("(&(objectCategory=group)(sAMAccountName=" + Escape(AccountPart(fullGroupName)) + "))", "member");
            return group == null ? null : group.Properties["member"].Cast<string>().ToArray();
        }

        public string GetSAMAccountNameByUserDN(string userDN)
        {
            SearchResult account = FindOne("(distinguishedName=" + Escape(userDN) + ")", "sAMAccountName");
            return account == null ? null : First(account, "sAMAccountName");
        }

        public string[] GetSAMAccountOfDomainUserOrMemberOfDomainGroup(string accountName, ref string domainName)
        {
            domainName = accountName.Contains("\\") ? accountName.Split('\\')[0] : domainName;
            SearchResult account = FindOne("(sAMAccountName=" + Escape(AccountPart(accountName)) + ")", "sAMAccountName", "objectClass", "distinguishedName");
            if (account == null)
            {
                return new string[0];
            }
            string domain = domainName;
            if (!account.Properties["objectClass"].Cast<string>().Contains("group", StringComparer.OrdinalIgnoreCase))
            {
                return new[] { domain + "\\" + First(account, "sAMAccountName") };
            }
            // the users of the group and of the groups in it (the matching-rule-in-chain search)
            string filter = "(&(objectCategory=person)(objectClass=user)(memberOf:1.2.840.113556.1.4.1941:=" + Escape(First(account, "distinguishedName")) + "))";
            using (var root = Root())
            using (var searcher = new DirectorySearcher(root, filter, new[] { "sAMAccountName" }) { PageSize = 1000 })
            using (SearchResultCollection users = searcher.FindAll())
            {
                return users.Cast<SearchResult>().Select(u => domain + "\\" + First(u, "sAMAccountName")).ToArray();
            }
        }

        public string GetEmailByUser(string userName)
        {
            ActiveDirInfo info = GetActiveDirInfobyUser(userName, false);
            return info == null ? string.Empty : info.UserEmail;
        }

        /// <summary>
        /// The user's display name and e-mail address (null when the directory has no such user); with
        /// <paramref name="ignoreDomain"/> the name is looked up without its "DOMAIN\" part and a user principal name
        /// ("name@domain") matches too.
        /// </summary>
        public ActiveDirInfo GetActiveDirInfobyUser(string userName, bool ignoreDomain)
        {
            string account = Escape(AccountPart(userName));
            string filter = ignoreDomain
                ? "(&(objectClass=user)(|(sAMAccountName=" + account + ")(userPrincipalName=" + account + ")))"
                : "(&(objectClass=user)(sAMAccountName=" + account + "))";
            SearchResult user = FindOne(filter, "displayName", "sAMAccountName", "mail");
            if (user == null)
            {
                return null;
            }
            return new ActiveDirInfo
            {
                UserName = First(user, "displayName") ?? First(user, "sAMAccountName"),
                UserEmail = First(user, "mail") ?? string.Empty
            };
        }

        private DirectoryEntry Root()
        {
            return new DirectoryEntry(_LdapPath);
        }

        private SearchResult FindOne(string filter, params string[] properties)
        {
            using (var root = Root())
            using (var searcher = new DirectorySearcher(root, filter, properties))
            {
                return searcher.FindOne();
            }
        }

        private static string First(SearchResult result, string property)
        {
            var values = result.Properties[property];
            return values != null && values.Count > 0 ? values[0].ToString() : null;
        }

        /// <summary>"name" of "DOMAIN\name".</summary>
        private static string AccountPart(string name)
        {
            int slash = name.LastIndexOf('\\');
            return slash < 0 ? name : name.Substring(slash + 1);
        }

        /// <summary>The value escaped for an LDAP search filter (RFC 4515).</summary>
        private static string Escape(string value)
        {
            return string.Concat(value.Select(c => c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0' ? "\\" + ((int)c).ToString("x2") : c.ToString()));
        }
    }
}
