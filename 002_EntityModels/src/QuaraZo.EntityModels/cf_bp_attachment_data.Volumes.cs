using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_attachment_data
    {
        /// <summary>
        /// The attachments (not deleted) kept in the given volume's file system, or with a null volume id in the database.
        /// </summary>
        private static IQueryable<cf_bp_attachment_data> InVolume(IFormsEntities context, int? volumeId)
        {
            byte fileSystem = (byte)QuaraZo.CommonUtils.Attachments.StorageType.FileSystem;
            return volumeId == null
                ? context.cf_bp_attachment_data.Where(a => !a.is_deleted && a.storage_type != fileSystem)
                : context.cf_bp_attachment_data.Where(a => !a.is_deleted && a.storage_type == fileSystem && a.volume_id == volumeId.Value);
        }

        /// <summary>The total size in bytes of the attachments in the volume (null: the database).</summary>
        public static long SumAttachmentSizeByVolume(IFormsEntities context, int? volumeId)
        {
            long size;
            return InVolume(context, volumeId).Select(a => a.length).ToList().Sum(l => long.TryParse(l, out size) ? size : 0);
        }

        /// <summary>The number of attachments in the volume (null: the database).</summary>
        public static int GetAttachmentCountByVolume(IFormsEntities context, int? volumeId)
        {
            return InVolume(context, volumeId).Count();
        }
    }
}
