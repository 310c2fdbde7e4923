namespace FormsModel.SharedContracts
{
    /// <summary>The state of the routing engine's directory sync (the members of the groups).</summary>
    public enum SyncStatus
    {
        /// <summary>No sync has run since the service started.</summary>
        Idle = 0,
        InProgress = 1,
        Completed = 2,
        /// <summary>The last sync stopped before its end (the directory could not be read or the database written).</summary>
        Failed = 3
    }
}
