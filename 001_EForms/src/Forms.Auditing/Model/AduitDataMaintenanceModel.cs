/*
 * Holds one snapshot of the data retention settings as plain settable properties with no logic of
 * its own. Each kind of data pairs an on/off flag with a day count. A scheduled time and an end
 * time follow, and the end time has its own flag.
 */
using System;

namespace Forms.Auditing.Model
{
    /// <summary>The data maintenance (retention) settings before or after a change, as the audit event records them.</summary>
    public class AduitDataMaintenanceModel
    {
        public bool IsInstanceDataRetentionEnabled { get; set; }
        public int InstanceDataRetentionDays { get; set; }
        public bool IsInstanceStatsRetentionEnabled { get; set; }
        public int InstanceStatsRetentionDays { get; set; }
        public bool IsFileRetentionEnabled { get; set; }
        public int FileRetentionDays { get; set; }
        public bool IsUnreferencedFileRetentionEnabled { get; set; }
        public int UnreferencedFileRetentionDays { get; set; }
        public bool IsAnonymousDraftsRetentionEnabled { get; set; }
        public int AnonymousDraftsRetentionDays { get; set; }
        public bool IsAuthenticatedDraftsRetentionEnabled { get; set; }
        public int AuthenticatedDraftsRetentionDays { get; set; }
        /// <summary>
        /// The lock settings are unsigned integers, unlike the bool retention flags, so the
        /// recorded value is a number rather than true or false.
        /// </summary>
        public uint IsLockInstanceDataEnabled { get; set; }
        public uint IsLockInstanceStatsEnabled { get; set; }
        public uint IsLockFileUploadsEnabled { get; set; }
        /// <summary>
        /// Governs RetentionScheduledEndTime, though the model stores both times whatever this flag
        /// holds.
        /// </summary>
        public bool IsRetentionScheduledEndTimeEnabled { get; set; }
        public DateTime RetentionScheduledTime { get; set; }
        public DateTime RetentionScheduledEndTime { get; set; }
    }
}
