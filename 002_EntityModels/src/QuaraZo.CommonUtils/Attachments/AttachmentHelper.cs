using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.Attachments
{
    /// <summary>
    /// Stores, reads and removes the content of the attachments of submissions (<c>cf_bp_attachment_data</c>),
    /// wherever each is kept (<see cref="StorageType"/>): in its row, or in a file of its volume
    /// (<see cref="FileSystemAttachmentStorage"/>).
    /// </summary>
    public class AttachmentHelper
    {
        private static readonly AttachmentHelper _Instance = new AttachmentHelper();
        private readonly FileSystemAttachmentStorage _Files = new FileSystemAttachmentStorage();

        public static AttachmentHelper Instance
        {
            get { return _Instance; }
        }

        /// <summary>The content of <paramref name="attachment"/>, to read (the caller disposes it).</summary>
        public Stream GetAttachment(cf_bp_attachment_data attachment)
        {
            if (attachment.storage_type == (byte)StorageType.FileSystem)
            {
                return _Files.Open(attachment);
            }
            return new MemoryStream(attachment.attachment ?? new byte[0], false);
        }

        /// <summary>
        /// Stores <paramref name="content"/> as <paramref name="attachment"/>'s content where its storage type
        /// says (its volume's file, or its row) and records its length.
        /// </summary>
        public void SaveAttachment(IEntityContext appContext, cf_bp_attachment_data attachment, Stream content)
        {
            if (attachment.storage_type == (byte)StorageType.FileSystem)
            {
                if (attachment.file_unique_id == null)
                {
                    attachment.file_unique_id = Guid.NewGuid();
                }
                attachment.length = _Files.Save(attachment, content).ToString();
                attachment.attachment = null;
            }
            else
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    content.CopyTo(buffer);
                    attachment.attachment = buffer.ToArray();
                }
                attachment.length = attachment.attachment.Length.ToString();
            }
        }

        /// <summary>Stores <paramref name="attachment"/>'s content, adds its row and saves it (the row gets its id).</summary>
        public void SaveAttachmentAndAddInDB(IEntityContext appContext, cf_bp_attachment_data attachment, Stream content)
        {
            SaveAttachment(appContext, attachment, content);
            appContext.GetPersistenceContext().cf_bp_attachment_data.Add(attachment);
            appContext.Commit();
        }

        /// <summary>Deletes the file of <paramref name="attachment"/> where it has one; whether nothing of it is left.</summary>
        public bool DeleteAttachment(cf_bp_attachment_data attachment)
        {
            return attachment.storage_type != (byte)StorageType.FileSystem || _Files.Delete(attachment);
        }

        /// <summary>
        /// The attachments <paramref name="attachmentIds"/> that a user removed from a form. Removed by the
        /// submission <paramref name="submission"/>: marked deleted on it (earlier submissions still show them).
        /// Removed before any submission (uploaded, then taken off the form): their content and rows go.
        /// The caller saves.
        /// </summary>
        public void ProcessAttachmentToBeRemovedBySubmission(IEntityContext appContext, int[] attachmentIds, cf_submissions submission = null)
        {
            if (attachmentIds == null || attachmentIds.Length == 0)
            {
                return;
            }
            var set = appContext.GetPersistenceContext().cf_bp_attachment_data;
            foreach (cf_bp_attachment_data attachment in set.Where(a => attachmentIds.Contains(a.attachment_id)).ToList())
            {
                if (submission != null)
                {
                    attachment.is_deleted = true;
                    attachment.deleted_on = submission.submission_id;
                }
                else if (!attachment.cf_bp_data.Any())
                {
                    DeleteAttachment(attachment);
                    set.Remove(attachment);
                }
                else
                {
                    attachment.is_deleted = true;
                }
            }
        }

        /// <summary>
        /// Removes the content of every attachment of the submissions of the instances <paramref name="instanceIds"/>
        /// (before the instances are deleted): files are deleted, contents in rows cleared, and the attachments
        /// marked deleted. Whether every file could be deleted. The caller saves.
        /// </summary>
        public bool DeleteAttachmentForInstances(IEntityContext appContext, IEnumerable<int> instanceIds)
        {
            List<int> ids = instanceIds.ToList();
            var attachments = appContext.GetPersistenceContext().cf_bp_attachment_data
                .Where(a => a.cf_bp_data.Any(d => d.cf_submissions.bp_instance_id != null && ids.Contains(d.cf_submissions.bp_instance_id.Value)))
                .ToList();
            return RemoveContent(attachments);
        }

        /// <summary>
        /// Removes the content of every attachment of the instances of the business process <paramref name="bpId"/>
        /// (when the process is deleted), as <see cref="DeleteAttachmentForInstances"/> does. The caller saves.
        /// </summary>
        public bool CleanUpAttachmentForProcess(IEntityContext appContext, int bpId)
        {
            var attachments = appContext.GetPersistenceContext().cf_bp_attachment_data
                .Where(a => a.cf_bp_data.Any(d => d.cf_submissions.cf_bp_main_instances.cf_bp_processes.bp_id == bpId))
                .ToList();
            return RemoveContent(attachments);
        }

        private bool RemoveContent(IEnumerable<cf_bp_attachment_data> attachments)
        {
            bool allDeleted = true;
            foreach (cf_bp_attachment_data attachment in attachments)
            {
                allDeleted &= DeleteAttachment(attachment);
                attachment.attachment = null;
                attachment.is_deleted = true;
            }
            return allDeleted;
        }
    }
}
