/*
 * Signs users in to a repository with named-user accounts, trying a default Windows domain first,
 * and maps the result onto local user records. LogIn picks the account form, and LfLogIn opens a
 * repository session and checks the named-user license. LfLogIn then resolves the account's SID
 * and canonical name, stores the group SIDs on the app context and creates or updates the user
 * rows. Later group checks read SIDs from the request identity instead of reopening a session.
 * Attribute lookups and group-member lookups run under a separate forms agent session built from
 * stored, encrypted credentials.
 */
namespace E_Forms.Infrastructure.Security
{
    using E_Forms.WebCommonCtrlOverrides;
    using QuaraZo.CommonUtils;
    using QuaraZo.CommonUtils.Exceptions;
    using QuaraZo.EntityModels;
    using Obnevio.RepositoryAccess;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;
    using System.Web;
    using WebCommonCtrls;

    class LfFormsNamedUserSession : LfFormsSession
    {
        /// <summary>
        /// Reads groups live from an open repository session and owns that session: Dispose logs it
        /// out.
        /// </summary>
        private class RepositoryGroupMembershipProviderWithSession : IGroupMembershipContext
        {
            Session session;

            public RepositoryGroupMembershipProviderWithSession(Session session)
            {
                this.session = session;
            }
            public List<string> GetAllGroupSids(string name)
            {
                return this.session.GetGroupIdentities().Select(r => r.Value).ToList();
            }

            public void Dispose()
            {
                if (this.session != null)
                {
                    this.session.LogOut();
                    this.session = null;
                }
            }
        }
        /// <summary>
        /// Serves the group SIDs cached on the request identity, so it needs no connection and has
        /// nothing to dispose. A missing identity or SID list gives an empty result, and the name
        /// argument is ignored.
        /// </summary>
        private class RepositoryGroupMembershipProviderWithGroupList : IGroupMembershipContext
        {
            ObnevioIdentity currentIdentity;

            public RepositoryGroupMembershipProviderWithGroupList(ObnevioIdentity identity)
            {
                this.currentIdentity = identity;
            }

            public List<string> GetAllGroupSids(string name)
            {
                if (currentIdentity == null || currentIdentity.GroupSidList == null)
                {
                    return new List<string>();
                }
                var groups = currentIdentity.GroupSidList.ToList();
                return groups;
            }

            public void Dispose() { }
        }

        private RepositoryRegistration repository;
        /// <summary>
        /// LfLogIn sets this to the row keyed by the account's own SID; it stays 0 for sessions
        /// built from a stored user.
        /// </summary>
        int userIdForLogin; // where login data is stored.

        public LfFormsNamedUserSession()
            : base()
        {
        }

        /// <summary>
        /// Loads the stored user's data through LfFormsUser; no repository session is opened and no
        /// password is checked here.
        /// </summary>
        public LfFormsNamedUserSession(cf_users user, String authCode = "")
            : base(authCode)
        {
            this.Sid = user.sid;
            this.FullName = user.username;
            this.UserId = user.user_id;
            this.TenantId = 0;

            var lfFormsUser = new LfFormsUser(FormsAppContext.Current);
            lfFormsUser.GetDataFromDb(user, true);
        }
        /// <summary>
        /// Falls back to UserId when no login row was recorded, as for sessions made by the
        /// constructors. After LfLogIn the two values can differ, as the SID check there shows.
        /// </summary>
        public override int UserIdForLogin
        {
            get
            {
                if (this.userIdForLogin <= 0)
                {
                    return this.UserId;
                }
                return this.userIdForLogin;
            }
        }

        /// <summary>
        /// Goes through the request identity, so it depends on HttpContext.Current being set.
        /// </summary>
        public override List<string> GetAllGroupSids()
        {
            return this.GetGroupMembership().GetAllGroupSids("");
        }

        public List<string> GetAllGroupSids(Session session)
        {
            return session.GetGroupIdentities().Select(r => r.Value).ToList();
        }

        public override IGroupMembershipContext GetGroupMembership()
        {
            // The cast yields null when the current principal is not an ObnevioIdentity, and the
            // provider then returns empty lists.
            ObnevioIdentity currentIdentity = HttpContext.Current.User.Identity as ObnevioIdentity;
            return new RepositoryGroupMembershipProviderWithGroupList(currentIdentity);
        }

        /// <summary>
        /// The attribute is set on the account named by the agent session itself, and the agent
        /// session is closed afterwards.
        /// </summary>
        public override void SetUserAttribute(string attriName, string attriValue)
        {
            using (Session agentSession = GetFormsAgentSession())
            {
                LFAccountService.SetAttribute(agentSession.UserName, attriName, attriValue, agentSession);
            }
        }

        public override string GetUserAttribute(string attriName)
        {
            using (Session agentSession = GetFormsAgentSession())
            {
                return LFAccountService.GetAttribute(agentSession.UserName, attriName, agentSession);
            }
        }

        /// <summary>
        /// Throws FormsAppException when no forms agent is configured. Otherwise it opens a session
        /// with the agent's decrypted stored password, which the caller must dispose.
        /// </summary>
        private Session GetFormsAgentSession()
        {
            var formsAgentUser = cf_users.GetFormsAgent(FormsAppContext.Current);
            if (formsAgentUser == null)
            {
                throw new FormsAppException(FormsResource.Properties.Resources.ERR_FORMSAGENT_NOT_SET, false);
            }
            return TryCreateSession(formsAgentUser.username, LFEncryptionProvider.Decrypt(formsAgentUser.password), LFConnectionManager.LFDataSource.GetRepository());
        }

        public override void LogIn(string userName, string password, string tenantName)
        {
            bool isDomainUser = false;
            string fullAccountName = userName;
            if (!fullAccountName.Contains("\\")) // login name doesn't contain repository name, so try if it's a domain account
            {
                try
                {
                    string defaultDomain = FormsCustomConfigManager.GetWindowsDomain();
                    if (!string.IsNullOrEmpty(defaultDomain))
                    {
                        fullAccountName = defaultDomain + "\\" + userName;
                        isDomainUser = true;
                    }
                }
                catch (FormsSettingsException ex)
                {
                    // A missing or unreadable domain setting is only logged; the name stays bare
                    // and the login stays local.
                    E_Forms.WebCommonCtrlOverrides.FormsLogger.LogInformation(ex.Message, LogLevel.Neutral, "");
                }
            }
            if (isDomainUser)
            {
                try
                {
                    LfLogIn(fullAccountName, password, tenantName, true);
                }
                catch
                {
                    LfLogIn(userName, password, tenantName, false);
                    return;
                }
            }
            else
            {
                LfLogIn(userName, password, tenantName, false);
            }
        }

        /// <summary>
        /// tryDomainAccount marks the first attempt from LogIn. Failures in that attempt are not
        /// logged, because LogIn retries locally.
        /// </summary>
        private void LfLogIn(string userName, string password, string tenantName, bool tryDomainAccount)
        {
            bool isLocal = !tryDomainAccount;
            bool isWinAccount = false;
            if (userName.Contains("\\"))
            {
                string[] users = userName.Split('\\');
                if (users != null && users.Length == 2)
                {
                    isWinAccount = true;
                }
                else
                {
                    throw new AuthenticationException();
                }
                if (tryDomainAccount) // check domain users
                {
                    if (!this.IsDomainUserValid(userName))
                    {
                        throw new AuthenticationException();
                    }
                }
            }

            string sid = string.Empty;
            RepositoryRegistration reg;
            Session newSession;
            try
            {
                reg = LFConnectionManager.LFDataSource.GetRepository();
                newSession = TryCreateSession(userName, password, reg);

                using (newSession)
                {
                    // A license failure throws inside the outer try, so it ends as
                    // AuthenticationException.
                    QuaraZo.CommonUtils.License.CheckFullNamedUser(newSession);

                    // sid starts equal to Sid, the session's identity, and changes only if the
                    // account SID lookup below succeeds.
                    sid = this.Sid = newSession.UserIdentity.ToString();
                    FullName = newSession.UserName;
                    this.repository = reg;
                    AccountReference ar;
                    try
                    {
                        // Resolves the login name to its SID and back to a canonical name, using
                        // the friendly name for LDAP accounts, so the stored name does not depend
                        // on how the user typed it. Failures here are swallowed, and the login
                        // continues with the typed name and the session SID.
                        ar = new AccountReference(userName, newSession);
                        sid = ar.ToSecurityIdentifier().ToString();
                        ar = new AccountReference(ar.ToSecurityIdentifier(), newSession);
                        if (ar.TrusteeType == TrusteeType.LdapAccount)
                        {
                            userName = ar.LdapFriendlyName;
                        }
                        else
                        {
                            userName = ar.AccountName;
                        }
                        // Stores the group SIDs on the app context for later membership checks;
                        // this is skipped when a step above throws.
                        UpdateGroupSidList(newSession);

                    }
                    catch (Exception ex)
                    {
                        if (isLocal)
                        {
                            E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex, System.Diagnostics.EventLogEntryType.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (isLocal)
                {
                    E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex, System.Diagnostics.EventLogEntryType.Error);
                }

                throw new AuthenticationException();
            }

            // Creates or updates the row for the account SID and name, and that row's id becomes
            // the login id.
            var lfFormsUser = new LfFormsUser(FormsAppContext.Current);
            lfFormsUser.FullUserName = userName;
            lfFormsUser.IsWinAccount = isWinAccount;
            lfFormsUser.SID = sid;
            lfFormsUser.CreateOrUpdateDataInDb();
            this.userIdForLogin = lfFormsUser.UserId;
            this.UserId = lfFormsUser.UserId;
            // When the account SID differs from the session identity, a second row keyed by the
            // session SID is found or created and UserId points to it. UserIdForLogin and UserId
            // then name different rows.
            if (sid != Sid)
            {
                var lfFormsUserForNewSid = new LfFormsUser(FormsAppContext.Current);
                lfFormsUserForNewSid.GetDataFromDbBySid(Sid, true);
                if (lfFormsUserForNewSid.UserId == 0)
                {
                    lfFormsUserForNewSid.FullUserName = FullName;
                    lfFormsUserForNewSid.SID = Sid;
                    lfFormsUserForNewSid.CreateOrUpdateDataInDb();
                }
                this.UserId = lfFormsUserForNewSid.UserId;
            }
            if (String.IsNullOrEmpty(AuthenticationCode))
            {
                AuthenticationCode = System.Guid.NewGuid().ToString();
            }
            LastAuthDate = DateTime.UtcNow;
        }

        private void UpdateGroupSidList(Session conn)
        {
            List<string> groupSids = GetAllGroupSids(conn);
            FormsAppContext.Current.GroupSidList = groupSids;
        }

        private bool IsDomainUserValid(string domainUserFullName)
        {
            // Accepts the name only when cf_users reports a row with that exact username and a
            // domain-account flag of 1 or 6.
            bool result = cf_users.ExistSingleUser(FormsAppContext.Current, u => u.username == domainUserFullName && (u.is_domainaccount == 1 || u.is_domainaccount == 6));
            if (result)
            {
                return true;
            }
            return false;
        }

        private Session TryCreateSession(string userName, string password, RepositoryRegistration repoReg)
        {
            return LFHelper.CreateSession(userName, password, repoReg);
        }
        /// <summary>
        /// Reopens a repository session with the name and password stored on the login row.
        /// </summary>
        private Session GetValidSession()
        {
            var lfFormsUser = new LfFormsUser(FormsAppContext.Current);
            lfFormsUser.GetDataFromDbById(userIdForLogin, true);

            return TryCreateSession(lfFormsUser.FullUserName, lfFormsUser.Password, LFConnectionManager.LFDataSource.GetRepository());
        }
        /// <summary>
        /// Collects user names under the group through the forms agent session. The Active
        /// Directory helper is created only when a path is configured; without it, linked Windows
        /// accounts are not expanded.
        /// </summary>
        public override List<string> GetAllUsersOfGroup(string fullGroupName)
        {
            string adPath = GetActiveDir();
            ActiveDirHelper adHelper = null;
            if (!string.IsNullOrEmpty(adPath))
            {
                adHelper = new ActiveDirHelper(adPath);
            }

            var subAccountList = new List<string>();

            using (Session agentSession = GetFormsAgentSession())
            {
                string domainName = string.Empty;
                GetUsersOfLfGroup(fullGroupName, adHelper, ref domainName, subAccountList, agentSession);

                return subAccountList;
            }
        }
        /// <summary>
        /// Walks the group depth first and appends results to subAccountList in visit order. Linked
        /// accounts not yet in the list are expanded through Active Directory into SAM account
        /// names, and domainName is shared by ref across the whole walk. User members are appended
        /// by name, and group members are recursed into.
        /// </summary>
        private static void GetUsersOfLfGroup(string fullGroupName, IActiveDirHelper adHelper, ref string domainName, List<string> subAccountList, Session session)
        {
            GroupInfo gi = (GroupInfo)Account.GetInfo(fullGroupName, session);
            SecurityIdentifierCollection linkedAccounts = gi.LinkedAccounts;
            if (linkedAccounts != null && linkedAccounts.Count > 0)
            {
                for (int li = 0; li < linkedAccounts.Count; li++)
                {
                    AccountReference linkedAccount = new AccountReference(linkedAccounts[li], gi.Session);
                    string linkedAccountName = linkedAccount.AccountName;
                    if (!subAccountList.Contains(linkedAccountName) && adHelper != null)
                    {
                        string[] sams = adHelper.GetSAMAccountOfDomainUserOrMemberOfDomainGroup(linkedAccountName, ref domainName);
                        foreach (string sam in sams)
                        {
                            subAccountList.Add(sam);
                        }
                    }
                }
            }
            if (gi.Members.Count > 0)
            {
                for (int li = 0; li < gi.Members.Count; li++)
                {
                    AccountReference currMmeber = gi.Members[li];

                    if (currMmeber.IsUser)
                    {
                        subAccountList.Add(currMmeber.AccountName);
                    }
                    else
                    {
                        // adds all users in this group recursively 
                        GroupInfo nextlevelGroup = (GroupInfo)Account.GetInfo(currMmeber.AccountName, gi.Session);
                        GetUsersOfLfGroup(nextlevelGroup.Name, adHelper, ref domainName, subAccountList, session);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the setting cannot be read, logging the message at information level;
        /// the caller then skips Active Directory expansion.
        /// </summary>
        private string GetActiveDir()
        {
            try
            {
                string activeDirStr = FormsCustomConfigManager.GetActiveDirString();
                return activeDirStr;
            }
            catch (Exception ex)
            {
                E_Forms.WebCommonCtrlOverrides.FormsLogger.LogInformation(ex.Message, LogLevel.Neutral, "");
                return null;
            }
        }
    }
}
