using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class FormsEntities
    {
        /// <summary>
        /// Prepares the migration of the attachments of the business process from where they are kept
        /// (<paramref name="originStorageType"/>, volume <paramref name="originVolumeId"/>) into the volume
        /// <paramref name="destVolumeId"/>: a queued cf_volume_migration row, and the process marked as queued. Saved at once;
        /// returns the migration's id, which the routing engine service runs, or -1 when the process or the volume is unknown.
        /// The attachments to move are found when it runs (those not in the destination volume).
        /// </summary>
        public int PrepareEntriesForFileMigration(int bpId, int originStorageType, int? originVolumeId, int destVolumeId)
        {
            var bp = cf_business_processes.FirstOrDefault(b => b.bp_id == bpId);
            if (bp == null || !cf_volumes.Any(v => v.volume_id == destVolumeId))
            {
                return -1;
            }
            var migration = new cf_volume_migration()
            {
                bp_id = bpId,
                dest_volume_id = destVolumeId,
                status = (short)VolumeMigrationStatus.Queued,
                migrated_count = 0
            };
            cf_volume_migration.Add(migration);
            bp.attachment_migration_status = (short)VolumeMigrationStatus.Queued;
            SaveChanges();
            return migration.migration_id;
        }
    }
}
