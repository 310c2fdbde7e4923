using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_data
    {
        /// <summary>The data rows recorded with the submission.</summary>
        public static IQueryable<cf_bp_data> GetBPDataBySubmissionId(IEntityContext appContext, int submissionId)
        {
            return appContext.GetPersistenceContext().cf_bp_data.Where(d => d.submission_id == submissionId);
        }

        /// <summary>
        /// Removes the attachments that the data rows <paramref name="bpDataIds"/> hold (the data maintenance's purge of
        /// old files): their files are deleted, their contents cleared and they are marked deleted; saved at once.
        /// </summary>
        public static void DeleteAttachment(IEntityContext appContext, int[] bpDataIds)
        {
            var attachments = appContext.GetPersistenceContext().cf_bp_attachment_data
                .Where(a => !a.is_deleted && a.cf_bp_data.Any(d => bpDataIds.Contains(d.bp_data_id)))
                .ToList();
            foreach (cf_bp_attachment_data attachment in attachments)
            {
                QuaraZo.CommonUtils.Attachments.AttachmentHelper.Instance.DeleteAttachment(attachment);
                attachment.attachment = null;
                attachment.is_deleted = true;
            }
            appContext.Commit();
        }
    }
}
