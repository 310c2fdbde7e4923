namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kinds of named account by their code in cf_users.is_domainaccount (as UserRepository reads it): a Forms user,
    /// and the two kinds of Windows (Active Directory) user.
    /// </summary>
    public enum EnumUserType
    {
        Forms = 0,
        AD = 1,
        AIP = 6
    }

    /// <summary>Whether an account may sign in (cf_users.is_activated).</summary>
    public enum EnumUserStatus
    {
        Disabled = 0,
        Enabled = 1
    }
}
