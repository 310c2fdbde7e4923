namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The data retention settings of the Data Retention tab, as the page posts them: which data is cleared
    /// (instance data, instance statistics, files, unreferenced files, drafts), after how many days, which
    /// data is kept locked, and the daily time window the clearing runs in ("hh:mm tt").
    /// </summary>
    public class RetentionPolicyDC
    {
        public bool InstanceDataRetentionEnabled { get; set; }
        public int? InstanceDataRetentionDays { get; set; }
        public bool InstanceStatsRetentionEnabled { get; set; }
        public int? InstanceStatsRetentionDays { get; set; }
        public bool FileRetentionEnabled { get; set; }
        public int? FileRetentionDays { get; set; }
        public bool UnreferencedFileRetentionEnabled { get; set; }
        public int? UnreferencedFileRetentionDays { get; set; }
        public bool AnonymousDraftsRetentionEnabled { get; set; }
        public int? AnonymousDraftsRetentionDays { get; set; }
        public bool AuthenticatedDraftsRetentionEnabled { get; set; }
        public int? AuthenticatedDraftsRetentionDays { get; set; }
        public bool LockInstanceData { get; set; }
        public bool LockInstanceStats { get; set; }
        public bool LockFileUploads { get; set; }
        public string ClearingTime { get; set; }
        public bool EndTimeEnabled { get; set; }
        public string EndTime { get; set; }
    }
}
