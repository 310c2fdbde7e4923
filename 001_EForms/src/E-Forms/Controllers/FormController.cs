/*
 * Removes attachments that a user uploaded to a form session, and blocks the deprecated templated
 * submit page. Both removal helpers read the session's imported-attachment map through the same
 * unique id and user identity, turn each numeric key into a stored attachment id, and then delete
 * those ids. Deletion goes through the transfer proxy when attachment transfer is enabled, or
 * through the attachment helper followed by a commit on the current app context. Each helper
 * reports success as a bool rather than throwing, so callers can decide whether to redirect.
 */
using E_Forms.Infrastructure;
using ImportedAttachment = QuaraZo.CommonUtils.SessionVariables.ImportedAttachment;
using FormsModel;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public partial class FormController : _MasterController
    {
        /// <summary>
        /// Remove Selected file
        /// </summary>
        private bool RemoveFileInternal(string[] aids, string uqid, string fieldId)
        {
            // Stays false unless every lookup and the deletion finish, so any caught failure
            // yields false.
            var redirect = false;
            try
            {
                ImportedAttachment agattrs = SessionVariables.Get(uqid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User)).Attachments;
                var submitIntIds = new List<int>();

                foreach (string aid in aids)
                {
                    // This runs once per entry, before the entry is parsed, so the field's count
                    // drops even for an entry that is skipped. For example, ["3","x"] lowers it
                    // twice.
                    SessionVariables.Get(uqid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User)).FieldAttCount.RemoveAttachmentCount(uqid, fieldId);
                    // Entries that are not integers are skipped without error.
                    if (int.TryParse(aid, out int agattrsKeyValue))
                    {
                        // The session map stores attachment ids as strings. Key 3 mapping to "17"
                        // adds 17, while a value that is not an integer aborts the whole batch
                        // before anything is deleted.
                        if (int.TryParse(agattrs.GetValue(agattrsKeyValue), out int userCreatedSubmissionAttachmentIntId))
                        {
                            submitIntIds.Add(userCreatedSubmissionAttachmentIntId);
                        }
                        else
                        {
                            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidArgument);
                        }
                    }
                }

                if (GlobalVariables.EnableAttachmentTransfer)
                {
                    var attachmentProxy = new AttachmentTransferProxy();
                    // Submission id 0 is passed because these attachments come from the session,
                    // not from a saved submission.
                    attachmentProxy.DeleteAttachmentsForSubmission(submissionId: 0, attachmentIds: submitIntIds.ToArray());
                }
                else
                {
                    AttachmentHelper.Instance.ProcessAttachmentToBeRemovedBySubmission(FormsAppContext.Current, submitIntIds.ToArray());
                    // The commit runs only on the local path, after the helper has staged the
                    // removals.
                    FormsAppContext.Current.Commit();
                }
                redirect = true;
            }
            catch (Exception e)
            {
                // Forms exceptions, including the InvalidArgument raised above, are logged
                // unchanged. Any other exception is wrapped as Unknown first.
                if (e is LFFormsException)
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, e);
                }
                else
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.Unknown));
                }
            }

            return redirect;
        }

        /// <summary>
        /// Same lookup and deletion as RemoveFileInternal, but it leaves the per-field attachment
        /// count untouched.
        /// </summary>
        private bool RemoveFileFromVariableInternal(string[] aids, string uqid)
        {
            var redirect = false;
            try
            {
                ImportedAttachment agattrs = SessionVariables.Get(uqid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User)).Attachments;
                var submitIntIds = new List<int>();

                foreach (string aid in aids)
                {
                    if (int.TryParse(aid, out int agattrsKeyValue))
                    {
                        if (int.TryParse(agattrs.GetValue(agattrsKeyValue), out int userCreatedSubmissionAttachmentIntId))
                        {
                            submitIntIds.Add(userCreatedSubmissionAttachmentIntId);
                        }
                        else
                        {
                            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidArgument);
                        }
                    }
                }

                if (GlobalVariables.EnableAttachmentTransfer)
                {
                    var attachmentProxy = new AttachmentTransferProxy();
                    attachmentProxy.DeleteAttachmentsForSubmission(submissionId: 0, attachmentIds: submitIntIds.ToArray());
                }
                else
                {
                    AttachmentHelper.Instance.ProcessAttachmentToBeRemovedBySubmission(FormsAppContext.Current, submitIntIds.ToArray());
                    FormsAppContext.Current.Commit();
                }
                redirect = true;
            }
            catch (Exception e)
            {
                if (e is LFFormsException)
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, e);
                }
                else
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.Unknown));
                }
            }

            return redirect;
        }

        [System.Web.Mvc.HttpGet]
        public ViewResult Submit()
        {
            // Every GET to this action raises TemplatedPageDeprecated, so no view is ever
            // returned.
            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TemplatedPageDeprecated);
        }
    }
}
