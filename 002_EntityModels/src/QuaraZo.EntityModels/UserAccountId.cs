namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The ids (cf_users.user_id) of the built-in accounts.
    /// </summary>
    public enum UserAccountId
    {
        Anonymous = -2
    }
}
