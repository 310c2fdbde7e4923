/*
 * Authenticates users against LDAP directory profiles and answers group-membership queries for
 * them, reading and writing user records in the cf_users store. LogIn finds the account's
 * distinguished name, or searches every configured LDAP profile by email when none is stored. It
 * then binds with the password through the profile that owns that name, commits the user record
 * and stamps the session's auth code and time. Group and member lookups walk all profiles in order
 * and return the first non-empty answer. Errors in those lookups are logged and turned into an
 * empty list.
 */
namespace E_Forms.Infrastructure.Security
{
    using E_Forms.WebCommonCtrlOverrides;
    using QuaraZo.CommonUtils;
    using QuaraZo.EntityModels;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using WebCommonCtrls;
    class LfFormsLDAPSession : LfFormsSession
    {
        /// <summary>
        /// Shared by every session in the process: it holds the directory attribute used to match a
        /// login email, and GetMappingAttributeOfEmail fills it lazily and then reuses it.
        /// </summary>
        public static String PrimaryEmailAddress = "";

        /// <summary>
        /// Group-membership context handed out by GetGroupMembership. It opens all LDAP profile
        /// helpers once at construction and keeps them until Dispose, so callers need to dispose
        /// it.
        /// </summary>
        private class LDAPGroupMembershipProvider : IGroupMembershipContext
        {
            IEnumerable<FormsLDAPHelper> ldapHelpers;
            LfFormsLDAPSession session;
            public LDAPGroupMembershipProvider(LfFormsLDAPSession session)
            {
                ldapHelpers = E_Forms.Classes.GetLdapProfileHelper.GetAll();
                this.session = session;
            }
            /// <summary>
            /// Accepts either an account name or an email. A name containing '@' is replaced by the
            /// stored distinguished name of the matching active user, and is kept as given when no
            /// such user exists. The first profile that reports any group SIDs wins, so later
            /// profiles are not queried. No match, or any exception, yields an empty list.
            /// </summary>
            public List<String> GetAllGroupSids(String name)
            {
                try
                {
                    // if the name contains "@", the name passed into LDAP HELPER needs to be resolved to distinguished name
                    var fullAccountName = name;
                    if (name.Contains("@"))
                    {
                        var user = cf_users.GetActiveUser(FormsAppContext.Current, name);
                        if (user != null)
                        {
                            fullAccountName = user.distinguished_name;
                        }
                    }

                    foreach (var ldapHelper in ldapHelpers)
                    {
                        var sids = ldapHelper.GetGroupSidsWithNesting(fullAccountName);
                        if (sids.Count > 0)
                        {
                            return sids;
                        }
                    }

                    return new List<String>();
                }
                catch (Exception ex)
                {
                    E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex, System.Diagnostics.EventLogEntryType.Error);
                    return new List<String>();
                }
            }
            /// <summary>
            /// Disposes each helper opened in the constructor, skipping null entries, then drops
            /// the list.
            /// </summary>
            public void Dispose()
            {
                foreach (var helper in ldapHelpers)
                {
                    if (helper != null)
                    {
                        helper.Dispose();
                    }
                }
                ldapHelpers = null;
            }
        }

        public LfFormsLDAPSession()
            : base()
        {
        }
        /// <summary>
        /// Builds a session from a stored user without any password check. The fields are set
        /// first, and the user must still be active in the store or AuthenticationException is
        /// thrown.
        /// </summary>
        public LfFormsLDAPSession(cf_users user, String authCode = "")
            : base(authCode)
        {
            this.Sid = user.sid;
            this.FullName = user.username;
            this.UserId = user.user_id;
            this.TenantId = 0;
            var ldapUser = cf_users.GetActiveUser(FormsAppContext.Current, this.FullName);
            if (ldapUser == null)
            {
                throw new AuthenticationException();
            }
        }
        /// <summary>
        /// Reads the PrimaryEmailAddress app setting once and caches it in the static field, using
        /// 'mail' when the key is absent. An empty setting is not cached, so it is read again on
        /// each call.
        /// </summary>
        public String GetMappingAttributeOfEmail()
        {
            if (String.IsNullOrEmpty(LfFormsLDAPSession.PrimaryEmailAddress))
            {
                LfFormsLDAPSession.PrimaryEmailAddress = ConfigurationManager.AppSettings["PrimaryEmailAddress"] ?? "mail";
            }
            return PrimaryEmailAddress;
        }

        /// <summary>
        /// Looks the user up by FullName for each profile and requires a stored distinguished name.
        /// A missing one throws inside the try, so it is logged and gives an empty list. Each
        /// helper is disposed as soon as its turn ends.
        /// </summary>
        public override List<string> GetAllGroupSids()
        {
            try
            {
                IEnumerable<FormsLDAPHelper> ldapHelpers = E_Forms.Classes.GetLdapProfileHelper.GetAll();

                foreach (var ldapHelper in ldapHelpers)
                {
                    using (ldapHelper)
                    {
                        var user = cf_users.GetActiveUser(FormsAppContext.Current, FullName);
                        if (user == null || user.distinguished_name == null)
                        {
                            throw new FormsException(FormsResource.Properties.Resources.ERR_LDAP_USER_NOT_FOUND);
                        }

                        var sids = ldapHelper.GetGroupSidsWithNesting(user.distinguished_name);
                        if (sids.Count > 0)
                        {
                            return sids;
                        }
                    }
                }
                return new List<String>();
            }
            catch (Exception ex)
            {
                E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex, System.Diagnostics.EventLogEntryType.Error);
                return new List<String>();
            }
        }
        public override IGroupMembershipContext GetGroupMembership()
        {
            return new LDAPGroupMembershipProvider(this);
        }
        public override void SetUserAttribute(string attriName, string attriValue)
        {

        }
        public override string GetUserAttribute(string attriName)
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns the member emails of the group, nested members included, from the first profile
        /// that has any.
        /// </summary>
        public override List<string> GetAllUsersOfGroup(string group)
        {
            try
            {
                IEnumerable<FormsLDAPHelper> ldapHelpers = E_Forms.Classes.GetLdapProfileHelper.GetAll();

                foreach (var ldapHelper in ldapHelpers)
                {
                    using (ldapHelper)
                    {
                        var users = ldapHelper.GetMemberEmailsWithNesting(group);
                        if (users.Count > 0)
                        {
                            return users;
                        }
                    }
                }
                return new List<String>();
            }
            catch (Exception ex)
            {
                E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex, System.Diagnostics.EventLogEntryType.Error);
                return new List<String>();
            }
        }

        /// <summary>
        /// A user missing from the active store fails before the try and is not logged. Every later
        /// failure, including a wrong password, is logged and rethrown as AuthenticationException
        /// wrapping the cause.
        /// </summary>
        public override void LogIn(string userName, string password, string tenantName)
        {
            var user = cf_users.GetActiveUser(FormsAppContext.Current, userName);
            if (user == null)
            {
                throw new AuthenticationException();
            }
            try
            {
                // When no distinguished name is stored, it is looked up by email across the
                // profiles and written back, so the Commit below keeps it.
                var dn = user.distinguished_name == null ? tryGetDnFromLdapProfiles(userName) : user.distinguished_name;

                if (user.distinguished_name == null)
                {
                    user.distinguished_name = dn;
                }
                if (String.IsNullOrEmpty(dn))
                {
                    throw new FormsException(FormsResource.Properties.Resources.ERR_LDAP_USER_NOT_FOUND);
                }

                // The helper is chosen by the distinguished name, so the bind goes to the profile
                // that owns the account.
                using (var ldapHelper = E_Forms.Classes.GetLdapProfileHelper.Get(dn))
                {
                    if (!ldapHelper.Authenticate(dn, password))
                    {
                        throw new AuthenticationException();
                    }
                }

                FullName = userName;
                Sid = user.sid;
                UserId = user.user_id;
                TenantId = 0;

                // As not to keep passwords around
                user.password = "******";

                // Mark ldap user is activated because we HAVE authenticated
                user.is_activated = (short)1; //assign 1 to it

                // Persists the masked password, the activation flag and any distinguished name
                // found above.
                FormsAppContext.Current.Commit();

                // An auth code passed to the constructor is kept; a fresh GUID is generated only
                // when none exists.
                if (String.IsNullOrEmpty(AuthenticationCode))
                {
                    AuthenticationCode = System.Guid.NewGuid().ToString();
                }
                LastAuthDate = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex, System.Diagnostics.EventLogEntryType.Error);
                throw new AuthenticationException(ex);
            }
        }

        /// <summary>
        /// Asks each profile for the distinguished name whose email attribute equals the login
        /// name, disposing the helper before checking its answer. A result of exactly an empty
        /// string moves on to the next profile, and any other result is returned at once. Null
        /// comes back when every profile returned an empty string.
        /// </summary>
        private String tryGetDnFromLdapProfiles(String userName)
        {
            String dn = null;
            IEnumerable<FormsLDAPHelper> ldapHelpers = E_Forms.Classes.GetLdapProfileHelper.GetAll();

            foreach (var ldapHelper in ldapHelpers)
            {
                using (ldapHelper)
                {
                    dn = ldapHelper.GetDistinguishedNameByEmail(this.GetMappingAttributeOfEmail(), userName);
                }
                if (dn != "")
                {
                    return dn;
                }
            }
            return null;
        }
    }
}
