namespace FormsModel.SharedContracts
{
    /// <summary>Which users a manual synchronization of the users with the directory checks (the users page's button checks those changed since the last one).</summary>
    public enum SyncUserType
    {
        Incremental_Check
    }

    /// <summary>The state of the routing engine's synchronization of the users with the directory.</summary>
    public enum UserSyncStatus
    {
        Idle,
        InProgress,
        Completed,
        Failed
    }
}
