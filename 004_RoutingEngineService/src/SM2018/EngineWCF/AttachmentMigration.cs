/*
 * Moves business-process attachments onto a destination file-system volume as a background job
 * driven by queued migration ids. EnqueueMigration and ServiceStart put ids on a shared concurrent
 * queue and start Trigger on the thread pool. Trigger drains the queue and runs DoMigration for
 * each id. DoMigration loads the migration task and walks its attachment ids. For each one it
 * copies the content with Migrate, rewrites the row's storage fields with raw SQL, deletes the old
 * file-system copy and commits. EnqueueMigration starts a new drain only when the isRunning flag
 * is false.
 */
using FormsModel.SharedContracts;
using FormsModel.SharedContracts.Base;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.EntityModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebCommonCtrls;


namespace QuaraZo.Routing
{
    /// <summary>
    /// A singleton: the private constructor and the Lazy Instance mean all callers share one queue
    /// and one isRunning flag.
    /// </summary>
    public sealed class AttachmentMigration : ISelfManagedService
    {
        /// <summary>
        /// Set true when Trigger starts and false once it finds the queue empty. EnqueueMigration
        /// reads it to decide whether to start another Trigger.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Passed to CommonUtility.Execute in Migrate as the retry count for copying one
        /// attachment.
        /// </summary>
        private const int saveRetryTimes = 3;
        /// <summary>
        /// Holds cf_volume_migration migration_id values that are waiting. EnqueueMigration and
        /// ServiceStart fill it, and Trigger drains it.
        /// </summary>
        private ConcurrentQueue<int> migrationQueue;

        public static AttachmentMigration Current
        {
            get
            {
                return Instance.Value;
            }
        }

        /// <summary>
        /// Lazy&lt;T&gt; created with this constructor is thread-safe by default, so concurrent
        /// first reads of Current get the same instance.
        /// </summary>
        private static Lazy<AttachmentMigration> Instance = new Lazy<AttachmentMigration>(() => { return new AttachmentMigration(); });
        private AttachmentMigration()
        {
            isRunning = false;
            migrationQueue = new ConcurrentQueue<int>();
        }

        /// <summary>
        /// Copies one attachment's content to destVolume. It returns CommonUtility.Execute's bool
        /// result, with any failure text in errorMessage. Deleted attachments are skipped and
        /// return true. The caller persists the new storage fields with
        /// UpdateAttachmentEntryAfterMigration.
        /// </summary>
        private bool Migrate(IEntityContext appContext, cf_bp_attachment_data attachmemt, cf_volumes destVolume, out string errorMessage)
        {
            errorMessage = "";
            if (!attachmemt.is_deleted)
            {
                // Attachments without a file_unique_id get a new Guid before the save; an existing
                // id is kept.
                if (attachmemt.file_unique_id == null)
                {
                    attachmemt.file_unique_id = Guid.NewGuid();
                }
                return WebCommonCtrls.CommonUtility.Execute(() => 
                {
                    // The stream is opened while the entity still carries its old volume_id and
                    // storage_type. Only after that are those fields pointed at the destination
                    // volume and the content written there.
                    using (var stream = AttachmentHelper.Instance.GetAttachment(attachmemt))
                    {
                        attachmemt.volume_id = destVolume.volume_id;
                        attachmemt.storage_type = (byte)StorageType.FileSystem;
                        AttachmentHelper.Instance.SaveAttachment(appContext, attachmemt, stream);
                    }
                    return;
                }, saveRetryTimes, ref errorMessage);
            }
            return true;
        }

        /// <summary>
        /// Writes the post-migration storage fields with a direct SQL update and sets the
        /// attachment column to null, clearing any content still held in the row.
        /// ExecuteStoreCommand turns the {0} to {3} placeholders into parameters.
        /// </summary>
        private void UpdateAttachmentEntryAfterMigration(IFormsEntities entity, cf_bp_attachment_data attachment)
        {
            entity.ConvertToObjectContext().ExecuteStoreCommand(
                "update cf_bp_attachment_data set attachment = null, " +
                "storage_type = {0}, " + 
                "volume_id = {1}, " + 
                "file_unique_id = {2} " +
                "where attachment_id = {3}",
                attachment.storage_type,
                attachment.volume_id,
                attachment.file_unique_id,
                attachment.attachment_id);
        }

        /// <summary>
        /// Runs on a thread-pool task started by EnqueueMigration or ServiceStart. It processes
        /// queued ids one at a time until the queue is empty.
        /// </summary>
        public void Trigger()
        {
            isRunning = true;
            while (migrationQueue.Count > 0)
            {
                int migrationId = -1;
                if (migrationQueue.TryDequeue(out migrationId))
                {
                    try
                    {
                        // An exception from one migration is logged and the loop goes on with the
                        // next id, so one bad task does not strand the rest of the queue.
                        DoMigration(migrationId);
                    }
                    catch (Exception ex)
                    {
                        FormsLoggingService.Current.HandleError(RoutingEngineAppContext.Current, ex);
                    }
                }
            }
            isRunning = false;
            return;
        }

        /// <summary>
        /// Processes one cf_volume_migration row end to end; an id with no matching row does
        /// nothing.
        /// </summary>
        private void DoMigration(int migrationId)
        {
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                using (RoutingEngineAppContext appContext = new RoutingEngineAppContext(entity))
                {
                    IFormsEntities context = appContext.GetPersistenceContext();
                    var migrationTask = context.cf_volume_migration.FirstOrDefault(m => m.migration_id == migrationId);
                    if (migrationTask != null)
                    {
                        var bp = context.cf_business_processes.FirstOrDefault(p => p.bp_id == migrationTask.bp_id);

                        // A migration for a deleted business process is closed as Complete without
                        // touching any attachment.
                        if (bp.IsDeleted)
                        {
                            FormsLoggingService.Current.LogInfo($"Attachment migration for business process {bp.name} is skipped");
                            migrationTask.status = (short)VolumeMigrationStatus.Complete;
                            migrationTask.finish_time = DateTime.UtcNow;
                            appContext.Commit(0);
                            return;
                        }

                        FormsLoggingService.Current.LogInfo($"Attachment migration for business process {bp.name} is in progress");



                        // Both the process and the task are marked Migrating. These changes are
                        // saved by the first Commit in the loop or by the final one.
                        bp.attachment_migration_status = (short)VolumeMigrationStatus.Migrating;
                        migrationTask.status = (short)VolumeMigrationStatus.Migrating;

                        // A task resumed after a restart keeps its first start_time; ServiceStart
                        // requeues Migrating tasks.
                        if (migrationTask.start_time == null)
                        {
                            migrationTask.start_time = DateTime.UtcNow;
                        }

                        bool hasError = false;

                        var destVolume = cf_volumes.GetVolume(appContext, migrationTask.dest_volume_id.Value);
                        // The id list is read once up front; each entity is then loaded on its own
                        // inside the loop.
                        var attachmentsToMigrate = cf_bp_attachment_data.GetAttachmentIdListByMigrationId(appContext, migrationId, migrationTask.dest_volume_id);
                        var additionalFilesToDelete = new List<string>();

                        foreach (var attachmentId in attachmentsToMigrate)
                        {
                            var attachmentEntity = cf_bp_attachment_data.GetAttachmentById(appContext, attachmentId);
                            // Migrate overwrites volume_id and storage_type on attachmentEntity.
                            // This copy keeps the old location, which is used below to find and
                            // delete the original file.
                            var attachmentForPath = attachmentEntity.DeepClone();
                            if (attachmentEntity != null)
                            {
                                string errorMessage = "";
                                
                                hasError = !Migrate(appContext, attachmentEntity, destVolume, out errorMessage);
                                
                                if (hasError)
                                {
                                    // On failure the entity is reattached and reloaded from the
                                    // database. This discards the storage changes Migrate made in
                                    // memory, so they are not committed along with the Error
                                    // status.
                                    context.cf_bp_attachment_data.Attach(attachmentEntity);
                                    context.Entry(attachmentEntity).Reload();
                                    if (bp != null)
                                    {
                                        bp.attachment_migration_status = (short)VolumeMigrationStatus.Error;
                                    }
                                    migrationTask.status = (short)VolumeMigrationStatus.Error;
                                    FormsLoggingService.Current.LogError(errorMessage);
                                    migrationTask.error_message = errorMessage;
                                    // break stops the whole migration at the first failed
                                    // attachment. hasError stays true, so the task keeps its Error
                                    // status through the final Commit.
                                    break;
                                }
                                
                                // Counted before the old file is deleted; the count is saved by
                                // the Commit at the end of this iteration.
                                migrationTask.migrated_count++;

                                // Only originals stored on the file system are deleted here. The
                                // attachment column is nulled by
                                // UpdateAttachmentEntryAfterMigration whatever the old storage
                                // type.
                                if (attachmentForPath.storage_type == (byte?)StorageType.FileSystem)
                                {
                                    // delete original file
                                    if (!AttachmentHelper.Instance.DeleteAttachment(attachmentForPath))
                                    {
                                        // A failed delete does not fail the migration. The path is
                                        // collected and reported once, as a warning, after the
                                        // loop.
                                        additionalFilesToDelete.Add(new FileSystemAttachmentStorage().GetFilePath(attachmentForPath));
                                    }
                                }
                                UpdateAttachmentEntryAfterMigration(entity, attachmentEntity);
                            }
                            // Committing after each attachment saves migrated_count and the entity
                            // changes as the loop goes. Progress made before a later failure or
                            // crash stays saved.
                            appContext.Commit(0);
                        }

                        if (additionalFilesToDelete.Count() > 0)
                        {
                            FormsLoggingService.Current.LogWarning("Failed to delete original file of attachments in following locations:" + Environment.NewLine + string.Join(Environment.NewLine, additionalFilesToDelete));

                        }

                        // Only a run with no failed attachment marks the process and task Complete
                        // and sets finish_time.
                        if (!hasError)
                        {
                            FormsLoggingService.Current.LogInfo($"Attachment migration for business process {bp.name} is complete");
                            if (bp != null)
                            {
                                bp.attachment_migration_status = (short)VolumeMigrationStatus.Complete;
                            }
                            migrationTask.status = (short)VolumeMigrationStatus.Complete;
                            migrationTask.finish_time = DateTime.UtcNow;
                        }
                        appContext.Commit(0);
                    }
                }
            }
        }

        /// <summary>
        /// Queues a migration id for background processing; bpName is used only in the log message.
        /// </summary>
        public void EnqueueMigration(string bpName, int migrationId)
        {
            this.migrationQueue.Enqueue(migrationId);
            FormsLoggingService.Current.LogInfo($"Attachment migration for business process {bpName} is in queue");
            // A new Trigger task starts only when no drain loop is flagged as running. Otherwise
            // the running loop picks this id up from the shared queue.
            if (!isRunning)
            {
                Task.Run(() => Trigger());
            }
        }

        /// <summary>
        /// Sets the service status to Running, then requeues every task left Migrating or Queued,
        /// ordered by status value descending. It then starts Trigger to process them.
        /// </summary>
        public void ServiceStart(object[] args)
        {
            using (var entity = new LFFormsEntities())
            {
                using (var appContext = new RoutingEngineAppContext(entity))
                {
                    WCFServiceRegistry.AttachmentMigration = WCFServiceStatus.Running;
                    FormsLoggingService.Current.LogInfo("AttachmentMigration service thread started successfully.",
                        "Routing engine onStart evt");

                    appContext.GetPersistenceContext().cf_volume_migration.Where(m => (m.status == (short)VolumeMigrationStatus.Migrating || m.status == (short)VolumeMigrationStatus.Queued))
                        .OrderByDescending(m => m.status).Select(m => m.migration_id).ToList().ForEach((int id) => { this.migrationQueue.Enqueue(id); });
                    Task.Run(() => Trigger());
                }
            }
        }

        /// <summary>
        /// Only logs; the queue and any Trigger loop in progress are left as they are.
        /// </summary>
        public void ServiceStop()
        {
            FormsLoggingService.Current.LogInfo("AttachmentMigration service thread stopped successfully.",
                "Routing engine onStop evt");
        }
    }
}
