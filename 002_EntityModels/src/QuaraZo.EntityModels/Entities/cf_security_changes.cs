namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// The audit of the security changes: one row for each user or group whose roles an administrator saved
    /// (<see cref="FormsEntities.RecordSecurityChange"/>).
    /// </summary>
    [Table("cf_security_changes")]
    public partial class cf_security_changes : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        /// <summary>1 for a user, 0 for a group.</summary>
        public int account_type { get; set; }
        /// <summary>The user_id or group_id of the account whose security changed.</summary>
        public int account_id { get; set; }
        /// <summary>When the change was saved (UTC).</summary>
        public DateTime change_date { get; set; }
        /// <summary>The snapshot (cf_user_snapshot.id) of the user who made the change.</summary>
        public int updater_snapshot_id { get; set; }
    }
}
