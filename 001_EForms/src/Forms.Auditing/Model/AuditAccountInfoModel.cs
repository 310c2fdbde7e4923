namespace Forms.Auditing.Model
{
    /// <summary>Whether an audited account is a user or a group (the names of both spellings the callers use).</summary>
    public enum AuditAccountType
    {
        User,
        Group,
        USER = User,
        GROUP = Group,
        UserGroup = Group
    }

    /// <summary>A participant's licence, before or after a change.</summary>
    public enum ParticipantLicense
    {
        DISABLED,
        ENABLED
    }

    /// <summary>Whether participants were added by uploading a CSV file.</summary>
    public enum UploadCsvFile
    {
        False,
        True
    }

    /// <summary>A participant's licence before and after it was changed.</summary>
    public class AuditParticipantLicenseChanges
    {
        public ParticipantLicense OldLicense { get; set; }
        public ParticipantLicense NewLicense { get; set; }
    }

    /// <summary>An account (user or group) that an audited action added, changed or removed.</summary>
    public class AuditAccountInfoModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Sid { get; set; }
        public AuditAccountType Type { get; set; }
        /// <summary>The licence change of a participant whose licence was changed.</summary>
        public AuditParticipantLicenseChanges ParticipantLicenseChanges { get; set; }
    }
}
