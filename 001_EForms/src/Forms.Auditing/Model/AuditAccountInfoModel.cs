namespace Forms.Auditing.Model
{
    using System.Linq;
    using E_Forms.Infrastructure;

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

    /// <summary>An account's system role (its role name) before and after it was changed.</summary>
    public class AuditSystemRoleChanges
    {
        public string OldRole { get; set; }
        public string NewRole { get; set; }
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
        /// <summary>The system role change of an account whose system role was changed.</summary>
        public AuditSystemRoleChanges SystemRoleChanges { get; set; }

        /// <summary>The name of the role (cf_roles) with the id; null for none.</summary>
        public static string GetSystemRoleByRoleId(int roleId)
        {
            return FormsAppContext.Current.GetPersistenceContext().cf_roles.Where(r => r.role_id == roleId).Select(r => r.role_name).FirstOrDefault();
        }
    }
}
