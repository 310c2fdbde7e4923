namespace QuaraZo.EntityModels
{
    using System;
    using System.Data.Entity;

    public partial class FormsEntities
    {
        public virtual DbSet<cf_security_changes> cf_security_changes { get; set; }

        /// <summary>
        /// Records at once (saving the context, as the stored procedure it stands for ran at once) that the security
        /// of an account changed: <paramref name="accountType"/> 1 for the user <paramref name="accountId"/>, 0 for the
        /// group, at <paramref name="timestamp"/>, by the user of the snapshot <paramref name="updaterSnapshotId"/>.
        /// </summary>
        public void RecordSecurityChange(int accountType, DateTime timestamp, int updaterSnapshotId, int accountId)
        {
            this.cf_security_changes.Add(new cf_security_changes { account_type = accountType, account_id = accountId, change_date = timestamp, updater_snapshot_id = updaterSnapshotId });
            this.SaveChanges();
        }
    }
}
