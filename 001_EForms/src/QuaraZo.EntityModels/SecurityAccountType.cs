namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of account a security row (its "type" column) names by user_group_id: a user (cf_users) or a group (cf_usergroups).
    /// </summary>
    public enum SecurityAccountType
    {
        User = 0,
        Group = 1
    }
}
