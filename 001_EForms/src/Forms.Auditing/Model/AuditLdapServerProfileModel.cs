namespace Forms.Auditing.Model
{
    /// <summary>How the directory server is reached (the LDAP configuration's type: 0 plain, 1 SSL).</summary>
    public enum ConnectionType
    {
        Tcp = 0,
        Ssl = 1
    }

    /// <summary>How Forms signs in to the directory server (the LDAP configuration's auth type: 1 anonymous).</summary>
    public enum AuthenticationType
    {
        Authenticated = 0,
        Anonymous = 1
    }

    /// <summary>Whether Active Directory SIDs are kept for the accounts.</summary>
    public enum RetainActiveDirectorySIDs
    {
        Disabled,
        Enabled
    }

    /// <summary>The settings of the LDAP server profile.</summary>
    public class AuditLdapServerProfileModel
    {
        public AuditLdapServerProfileModel()
        {
        }

        public AuditLdapServerProfileModel(ConnectionType connectionType, string ldapServer, AuthenticationType authenticationType, string ldapAccount, string baseDistinguishedName, RetainActiveDirectorySIDs retainActiveDirectorySIDs)
        {
            ConnectionType = connectionType;
            LdapServer = ldapServer;
            AuthenticationType = authenticationType;
            LdapAccount = ldapAccount;
            BaseDistinguishedName = baseDistinguishedName;
            RetainActiveDirectorySIDs = retainActiveDirectorySIDs;
        }

        public ConnectionType ConnectionType { get; set; }
        public string LdapServer { get; set; }
        public AuthenticationType AuthenticationType { get; set; }
        public string LdapAccount { get; set; }
        /// <summary>The base distinguished names, separated by ";".</summary>
        public string BaseDistinguishedName { get; set; }
        public RetainActiveDirectorySIDs RetainActiveDirectorySIDs { get; set; }
    }
}
