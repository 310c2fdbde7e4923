namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a user account (column cf_users.user_type). The names of every version of the code are kept.
    /// </summary>
    public enum UserType
    {
        Normal = 0,
        BuiltIn = 1,
        WindowsUser = 2,
        Windows = 3,
        WINDOWS_USER = 4,
        DomainUsers = 5,
        EnforcedDomainUsers = 6,
        Domain = 7,
        DomainAdmin = 8,
        ActiveDirectory = 9,
        AD_USER = 10,
        WorkerAccount = 11,
        nonWindowsParticipantAccount = 12,
        nonWindowsContributorAccount = 13,
        Participant = 14,
        LdapParticipant = 15,
        LdapUser = 16,
        LDAPUser = 17,
        LdapPublicAccountAccess = 18,
        FormUser = 19,
        FormsUser = 20,
        Forms = 21,
        NormalForms = 22,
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
        SqlServer = 33,
        Service = 34,
        Mobile = 35,
        USERIDENTITYSERVICE = 36,
        USERDIRECTORY = 37,
        WindowsIdentityProviderUser = 38,
        GoogleIdentityProviderUser = 39,
        FormIdentityProviderUser = 40
    }
}
