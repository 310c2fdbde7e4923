namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a user account (column cf_users.user_type). The names of every version of the code are kept; the names
    /// that the code uses for one kind of account share its value: a Forms account signed in with its Forms password (Normal),
    /// a Forms participant ("Participant(3)", the one AddParticipant makes and the participant lists read), a Windows user,
    /// an LDAP user and an LDAP participant.
    /// </summary>
    public enum UserType
    {
        Normal = 0,
        BuiltIn = 1,
        WindowsUser = 2,
        Windows = WindowsUser,
        nonWindowsParticipantAccount = 3,
        WINDOWS_USER = WindowsUser,
        DomainUsers = 5,
        EnforcedDomainUsers = 6,
        Domain = 7,
        DomainAdmin = 8,
        ActiveDirectory = LdapUser,
        AD_USER = LdapUser,
        WorkerAccount = 11,
        nonWindowsContributorAccount = Normal,
        Participant = nonWindowsParticipantAccount,
        LdapParticipant = 15,
        LdapUser = 16,
        LDAPUser = LdapUser,
        LdapPublicAccountAccess = 18,
        FormUser = nonWindowsParticipantAccount,
        FormsUser = nonWindowsParticipantAccount,
        Forms = 21,
        NormalForms = nonWindowsParticipantAccount,
        V2FormsUsers = 23,
        V2ExternalUsers = 24,
        ExternalAccount = 25,
        ExternalBuiltIn = 26,
        BuiltinClientAccount = 27,
        SsoUser = 28,
        OAuthUser = 29,
        RepositoryUser = 30,
        Repository = 31,
        HostedUser = 32,
        SqlServer = LdapParticipant,
        Service = 34,
        Mobile = 35,
        USERIDENTITYSERVICE = 36,
        USERDIRECTORY = 37,
        WindowsIdentityProviderUser = 38,
        GoogleIdentityProviderUser = 39,
        FormIdentityProviderUser = 40
    }
}
