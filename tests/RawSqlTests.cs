/*
 * Runs two routing-engine jobs through their private methods against saved rows, then reads the
 * rows back to check what each job wrote. Each test builds instances, a document dataset and
 * attachments through the base class's persistence context and saves them. It then invokes the job
 * with Run and reads the results through a new StandInDatabase context, so the assertions see
 * committed rows and not cached entities. The retention test checks which attachments end up
 * flagged as deleted. The migration test checks that an attachment moves to a volume and can still
 * be read.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The code that sends raw T-SQL (the routing engine's jobs), over the stand-in database.</summary>
    public class RawSqlTests : ProcessQueryServicesTestBase
    {
        /// <summary>
        /// Finds a non-public instance method by name and invokes it. GetMethod returns null when
        /// no such method exists, so Invoke then throws NullReferenceException. Any exception
        /// thrown by the target method arrives wrapped in TargetInvocationException.
        /// </summary>
        private static object Run(object service, string method, params object[] arguments) =>
            service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, arguments);

        /// <summary>A document variable of the instance's process.</summary>
        private cf_bp_dataset Dataset(cf_bp_main_instances instance, bool retention)
        {
            // Retention is kept for 30 days. In the retention test, an attachment submitted 40
            // days ago is past that limit and one submitted 1 day ago is not. The tag suffix keeps
            // the names apart from other tests' rows.
            var dataset = new cf_bp_dataset { attribute_name = "doc" + tag, attribute_type = "doc", attachment_retention_enabled = retention, attachment_retention_days = 30,
                member = new member { name = "doc" + tag, parent_entity = new entity { name = "variables" + tag } } };
            // The dataset is added to the process's collection, so the next SaveChanges writes it
            // together with the process.
            instance.cf_bp_processes.cf_bp_dataset.Add(dataset);
            return dataset;
        }

        /// <summary>An attachment of a value of the instance's dataset, saved in the database.</summary>
        private cf_bp_attachment_data Attachment(cf_bp_main_instances instance, cf_bp_dataset dataset, cf_users submitter, DateTime submitted)
        {
            // The content is the three UTF-8 bytes of "abc", and length holds the same count as
            // text. The migration test reads "abc" back.
            var attachment = new cf_bp_attachment_data { file_name = "a" + tag + ".txt", attachment = Encoding.UTF8.GetBytes("abc"), length = "3" };
            // Each attachment gets its own submission with a fresh unique id. The submitted date
            // is what the retention job measures age from.
            var submission = new cf_submissions { cf_bp_main_instances = instance, cf_user_snapshot = Snapshot(submitter), date_created = submitted, unique_id = Guid.NewGuid() };
            // This only adds the data row, and the submission and attachment go in with it as one
            // graph. Nothing is written until the caller runs SaveChanges.
            app.GetPersistenceContext().cf_bp_data.Add(new cf_bp_data { cf_bp_dataset = dataset, cf_submissions = submission, member_path = "doc", value = "", cf_bp_attachment_data = { attachment } });
            return attachment;
        }

        /// <summary>
        /// There are three cases. An ended instance with a 40-day-old attachment is over the 30
        /// days and must be deleted. An ended instance with a 1-day-old attachment must be kept. A
        /// running instance with a 40-day-old attachment must also be kept, because its instance
        /// has not ended.
        /// </summary>
        [Fact]
        public void DataRetentionDeletesTheAttachmentsOfEndedInstancesOlderThanTheirDatasetKeepsThem()
        {
            var submitter = User("submitter", "user", "u");
            var ended = Instance(submitter).cf_bp_main_instances;
            ended.status = (int)MainInstanceStatus.Term;
            var running = Instance(submitter).cf_bp_main_instances;
            var dataset = Dataset(ended, true);
            var old = Attachment(ended, dataset, submitter, DateTime.UtcNow.AddDays(-40));
            var recent = Attachment(ended, dataset, submitter, DateTime.UtcNow.AddDays(-1));
            var unfinished = Attachment(running, dataset, submitter, DateTime.UtcNow.AddDays(-40));
            // One save writes every row built above and gives the attachments their ids.
            app.GetPersistenceContext().SaveChanges();

            var service = DataRetentionService.Current;
            // The field is non-public, so reflection sets it on the same object that the job runs
            // on below.
            service.GetType().GetField("fileRetentionLimit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, 100);
            // The job gets its own routing-engine context over a new entity context, and the using
            // block disposes it after the run.
            using (var context = new RoutingEngineAppContext(new LFFormsEntities()))
            {
                Run(service, "DoAttachementClearing", context, new Forms.Persistence.EntityFramework.Repositories.OptionRepository(context), false);
            }

            var ids = new[] { old.attachment_id, recent.attachment_id, unfinished.attachment_id };
            // ToDictionary maps each id to its is_deleted flag. Indexing at the next line throws
            // KeyNotFoundException if a row is missing.
            var deleted = StandInDatabase.Context().cf_bp_attachment_data.Where(a => ids.Contains(a.attachment_id)).ToDictionary(a => a.attachment_id, a => a.is_deleted);
            // The expected flags follow the order of ids: old, recent, unfinished.
            Assert.Equal(new[] { true, false, false }, ids.Select(id => deleted[id]).ToArray());
        }

        [Fact]
        public void AttachmentMigrationMovesTheAttachmentsOfTheProcessIntoTheVolume()
        {
            var submitter = User("submitter", "user", "u");
            var instance = Instance(submitter).cf_bp_main_instances;
            var dataset = Dataset(instance, false);
            var attachment = Attachment(instance, dataset, submitter, DateTime.UtcNow);
            var volume = new cf_volumes { volume_name = "volume " + tag };
            var db = app.GetPersistenceContext();
            db.cf_volumes.Add(volume);
            // The volume is saved first so that volume_id exists before the migration row refers
            // to it.
            db.SaveChanges();
            // The migration is keyed by the business process id of the instance's process and by
            // the target volume.
            var migration = new cf_volume_migration { bp_id = instance.cf_bp_processes.bp_id.Value, dest_volume_id = volume.volume_id };
            db.cf_volume_migration.Add(migration);
            db.SaveChanges();

            Run(AttachmentMigration.Current, "DoMigration", migration.migration_id);

            var moved = StandInDatabase.Context().cf_bp_attachment_data.Single(a => a.attachment_id == attachment.attachment_id);
            // The three values are compared as one array, so a failure shows all of them together.
            // They are the storage type (cast to byte), the volume id, and the inline bytes, which
            // must now be null.
            Assert.Equal(new object[] { (byte)StorageType.FileSystem, volume.volume_id, null }, new object[] { moved.storage_type, moved.volume_id, moved.attachment });
            // The content is read through AttachmentHelper from where the attachment is now
            // stored, and the stream is disposed after use.
            using (var content = AttachmentHelper.Instance.GetAttachment(moved))
            {
                Assert.Equal("abc", new System.IO.StreamReader(content).ReadToEnd());
            }
        }
    }
}
