using System.Collections.Generic;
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

        /// <summary>Adds the data row (saved with the next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_bp_data.Add(this);
        }

        /// <summary>Removes the data row (saved with the next commit).</summary>
        public void Remove(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_bp_data.Remove(this);
        }

        /// <summary>The values a submission recorded: by variable, each value by its member path.</summary>
        public static Dictionary<int, Dictionary<string, string>> GetMemberPathToDataMappingByAttributeId(cf_submissions submission)
        {
            var result = new Dictionary<int, Dictionary<string, string>>();
            foreach (cf_bp_data data in submission.cf_bp_data)
            {
                if (!result.TryGetValue(data.attribute_id, out Dictionary<string, string> values))
                {
                    result[data.attribute_id] = values = new Dictionary<string, string>();
                }
                values[data.member_path ?? string.Empty] = data.value;
            }
            return result;
        }
    }
}
