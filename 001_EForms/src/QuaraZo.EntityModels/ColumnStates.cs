namespace QuaraZo.EntityModels
{
    /// <summary>The values of an is_deleted column (cf_business_processes.is_deleted ...).</summary>
    public static class DataValueDeletionStates
    {
        public const int Deleted = 1;
    }

    /// <summary>The values of an is_activated column (cf_usergroups.is_activated ...).</summary>
    public static class ActivationStates
    {
        public const int Active = 1;
    }

    /// <summary>What the user_group_id of a security mapping row (dashboard_security.type ...) names.</summary>
    public static class UserToSecurityObjectMappingUserGroupTypes
    {
        public const int User = 0;
        public const int UserGroup = 1;
    }
}
