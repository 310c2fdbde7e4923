using System.Linq;
using System.ServiceModel;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class SubmissionServices
    {
        /// <summary>For the drafts' jobs, which need no query parameters.</summary>
        public SubmissionServices()
        {
        }

        /// <summary>
        /// Deletes the draft <paramref name="draftId"/> (a task's saved work that is given up) with its data; the tasks it was
        /// saved for no longer name it. Its attachments go too: through the routing engine service's attachment endpoint
        /// (client endpoint "AttachmentTransferServiceProxy") when <paramref name="enableAttachmentTransfer"/>, else here.
        /// Nothing is done for an id that is no draft. Saved at once.
        /// </summary>
        public void DeleteDraft(IEntityContext appContext, ISubmissionRepository submissionRepository, int draftId, bool enableAttachmentTransfer)
        {
            var draft = submissionRepository.Find(draftId) as cf_form_submissions;
            if (draft == null || !draft.IsDraft)
            {
                return;
            }
            var db = appContext.GetPersistenceContext();
            var data = db.cf_bp_data.Where(d => d.submission_id == draftId).ToList();
            int[] attachmentIds = data.SelectMany(d => d.cf_bp_attachment_data).Select(a => a.attachment_id).Distinct().ToArray();
            foreach (var task in db.cf_bp_worker_instnc_to_resume.Where(r => r.draft_id == draftId).ToList())
            {
                task.draft_id = null;
            }
            db.cf_bp_data.RemoveRange(data);
            db.cf_form_submissions.Remove(draft);
            appContext.Commit();

            if (attachmentIds.Length == 0)
            {
                return;
            }
            if (enableAttachmentTransfer)
            {
                var factory = new ChannelFactory<IAttachmentTransferService>("AttachmentTransferServiceProxy");
                try
                {
                    factory.CreateChannel().DeleteAttachmentsForSubmission(0, attachmentIds);
                }
                finally
                {
                    factory.Abort();
                }
            }
            else
            {
                AttachmentHelper.Instance.ProcessAttachmentToBeRemovedBySubmission(appContext, attachmentIds);
                appContext.Commit();
            }
        }
    }
}
