using System;
using System.Configuration;
using System.IO;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.Attachments
{
    /// <summary>
    /// Where an attachment's content is (<c>cf_bp_attachment_data.storage_type</c>): in its row's
    /// <c>attachment</c> column, or in a file of its volume.
    /// </summary>
    public enum StorageType : byte
    {
        Database = 0,
        FileSystem = 1
    }

    /// <summary>
    /// Where a business process keeps the attachments of its submissions (<c>cf_business_processes.storage_type</c>):
    /// in the database, in the server's attachment folder, or in a volume (<c>cf_business_processes.volume_id</c>).
    /// </summary>
    public enum AttachmentStorageType
    {
        Database = 0,
        Filesystem = 1,
        Volume = 2
    }

    /// <summary>
    /// Keeps attachments' content in files: each volume is a folder under the attachment folder that the setting
    /// <c>AttachmentFolder</c> names (else <c>Forms/Attachments</c> in the system's temporary folder), named by
    /// the volume's id (0: the server's own folder), and each attachment is the file named by its unique id.
    /// </summary>
    public class FileSystemAttachmentStorage
    {
        /// <summary>The folder of the volume <paramref name="volumeId"/>.</summary>
        public string GetVolumeFolder(int volumeId)
        {
            string root = ConfigurationManager.AppSettings["AttachmentFolder"];
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "Forms", "Attachments");
            }
            return Path.Combine(root, volumeId.ToString());
        }

        /// <summary>The file that holds <paramref name="attachment"/>'s content.</summary>
        public string GetFilePath(cf_bp_attachment_data attachment)
        {
            if (attachment.file_unique_id == null)
            {
                throw new InvalidOperationException("Attachment " + attachment.attachment_id + " has no unique id, so no file.");
            }
            return Path.Combine(GetVolumeFolder(attachment.volume_id), attachment.file_unique_id.Value.ToString());
        }

        /// <summary>Writes <paramref name="content"/> as <paramref name="attachment"/>'s file; returns its length.</summary>
        public long Save(cf_bp_attachment_data attachment, Stream content)
        {
            string path = GetFilePath(attachment);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                content.CopyTo(file);
                return file.Length;
            }
        }

        /// <summary>Opens <paramref name="attachment"/>'s file for reading.</summary>
        public Stream Open(cf_bp_attachment_data attachment)
        {
            return new FileStream(GetFilePath(attachment), FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>Deletes <paramref name="attachment"/>'s file; whether it is gone.</summary>
        public bool Delete(cf_bp_attachment_data attachment)
        {
            try
            {
                string path = GetFilePath(attachment);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
