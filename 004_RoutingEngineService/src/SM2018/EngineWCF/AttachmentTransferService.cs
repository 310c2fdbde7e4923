/*
 * Serves attachment requests for the routing engine: deleting attachments by submission, instance
 * or business process, reading one attachment's content and metadata, listing metadata for several
 * ids, and saving a new attachment. Each method opens its own LFFormsEntities and
 * RoutingEngineAppContext and passes the work to AttachmentHelper or the entity model's static
 * lookups. Errors are logged through FormsLoggingService and rethrown. DeleteAttachmentsForBp is
 * the exception: it logs and moves on.
 */
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.EntityModels;
using System;
using System.Linq;

namespace QuaraZo.Routing
{
    public class AttachmentTransferService : IAttachmentTransferService
    {
        /// <summary>
        /// The submission is loaded first and passed, together with the ids to remove, to
        /// AttachmentHelper.
        /// </summary>
        public void DeleteAttachmentsForSubmission(int submissionId, int[] attachmentsToDelete)
        {
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                using (var appContext = new RoutingEngineAppContext(entity))
                {
                    try
                    {
                        cf_form_submissions submission = cf_submissions.GetFormSubmissionById(appContext, submissionId);
                        AttachmentHelper.Instance.ProcessAttachmentToBeRemovedBySubmission(appContext, attachmentsToDelete, submission);
                    }
                    catch (Exception ex)
                    {
                        CommonUtils.FormsLoggingService.Current.HandleError(appContext, ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns AttachmentHelper's bool result unchanged.
        /// </summary>
        public bool DeleteAttchmentsForInstance(int[] instanceIds)
        {
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                using (var appContext = new RoutingEngineAppContext(entity))
                {
                    try
                    {
                        return AttachmentHelper.Instance.DeleteAttachmentForInstances(appContext, instanceIds);
                    }
                    catch (Exception ex)
                    {
                        CommonUtils.FormsLoggingService.Current.HandleError(appContext, ex);
                        throw;
                    }
                }
            }
        }

        public void DeleteAttachmentsForBp(int[] bpIds)
        {
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                using (var appContext = new RoutingEngineAppContext(entity))
                {
                    // Each process is cleaned and committed on its own. A failure is only logged,
                    // so processes already committed stay committed and the remaining ids are
                    // still tried.
                    foreach (int bpId in bpIds)
                    {
                        try
                        {
                            AttachmentHelper.Instance.CleanUpAttachmentForProcess(appContext, bpId);
                            appContext.Commit();
                        }
                        catch (Exception ex)
                        {
                            CommonUtils.FormsLoggingService.Current.HandleError(appContext, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Content is read into response.Data only when request.NeedData is set.
        /// response.Attachment carries the metadata whenever the call succeeds.
        /// </summary>
        public RetrieveFileResponse RetrieveAttachment(RetrieveFileRequest request)
        {
            RetrieveFileResponse response = new RetrieveFileResponse();
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                using (var appContext = new RoutingEngineAppContext(entity))
                {
                    try
                    {
                        var attachment = cf_bp_attachment_data.GetAttachmentById(appContext, request.AttachmentId);
                        if (request.NeedData)
                        {
                            response.Data = AttachmentHelper.Instance.GetAttachment(attachment);
                        }
                        response.Attachment = new AttachmentDataDC(attachment);
                        return response;
                    }
                    catch (Exception ex)
                    {
                        // The caller never receives this response, so it is disposed here before
                        // the exception is rethrown, including any Data stream already assigned.
                        response.Dispose();
                        CommonUtils.FormsLoggingService.Current.HandleError(appContext, ex);
                        throw;
                    }
                }
            }
        }

        public AttachmentDataDC[] RetrieveAttachmentsInfo(int[] ids)
        {
            // An empty id array returns an empty result without opening a database context. A null
            // array is passed through to GetAttachmentsByIdList.
            if (ids != null && ids.Length == 0)
            {
                return new AttachmentDataDC[0];
            }
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                using (var appContext = new RoutingEngineAppContext(entity))
                {
                    try
                    {
                        return cf_bp_attachment_data.GetAttachmentsByIdList(appContext, ids).Select(item => new AttachmentDataDC(item)).ToArray();
                    }
                    catch (Exception ex)
                    {
                        CommonUtils.FormsLoggingService.Current.HandleError(appContext, ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The request's data contract is converted to an entity and saved with its stream. The
        /// response is built from that same entity object after the save call, so it reflects any
        /// fields the save set on it.
        /// </summary>
        public SaveFileResponse SaveAttachment(SaveFileRequest request)
        {
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                using (var appContext = new RoutingEngineAppContext(entity))
                {
                    try
                    {
                        var eAttachment = request.AttachmentData.Convert();
                        AttachmentHelper.Instance.SaveAttachmentAndAddInDB(appContext, eAttachment, request.DataStream);
                        return new SaveFileResponse(new AttachmentDataDC(eAttachment));
                    }
                    catch (Exception ex)
                    {
                        CommonUtils.FormsLoggingService.Current.HandleError(appContext, ex);
                        throw;
                    }
                }
            }
        }
    }
}
