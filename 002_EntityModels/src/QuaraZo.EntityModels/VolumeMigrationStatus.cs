namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The state of an attachment migration (column cf_volume_migration.status; cf_business_processes.attachment_migration_status
    /// holds the state of the process's last one, 0 when it never had one). The service resumes the migrating ones before the queued ones.
    /// </summary>
    public enum VolumeMigrationStatus : short
    {
        None = 0,
        Queued = 1,
        Migrating = 2,
        Complete = 3,
        Error = 4
    }

    public static class VolumeMigrationStatusExtensions
    {
        /// <summary>The state as the process settings show it: its name ("None", "Queued", "Migrating", "Complete", "Error").</summary>
        public static string AsDisplayString(this VolumeMigrationStatus status)
        {
            return status.ToString();
        }
    }
}
