namespace QuaraZo.CommonUtils
{
    /// <summary>An account a page names by its id: a user (cf_users.user_id) or a group (cf_usergroups.group_id).</summary>
    public class AccountIdentity
    {
        public int Id { get; set; }
        public bool IsGroup { get; set; }
    }
}
