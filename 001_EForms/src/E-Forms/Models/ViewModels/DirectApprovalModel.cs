/*
 * Handles an approval sent from an email link. The constructor copies the link data and builds the
 * email approval repository. CheckDataAndPerform then finds the user by SID and checks the worker
 * resume record. It then checks the email approval record, and only when both pass does it queue
 * the action through ApprovalPreCheckService. Each step writes its outcome into TypeOfResponse,
 * approvalResumeStatus or workerResumeStatusError. GetMessageTitle and GetMessageBody read those
 * fields, so they must be called after CheckDataAndPerform.
 */
using System;
using FormsModel.DomainServices;
using FormsResource.Properties;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels.Services;
using Forms.Persistence.EntityFramework.Repositories;
using System.Web;

namespace E_Forms.Models.ViewModels
{
    public class DirectApprovalModel : BaseViewModel
    {
        /// <summary>
        /// Result of the email approval record lookup in CheckEmailApproval. GetMessageBodyOnError
        /// checks it before any worker error code.
        /// </summary>
        private enum ApprovalResumeStatus
        {
            Normal = 0,
            ResumeIdNotFound = 1,
            InQueueByMe = 2,
            InQueueByOthers = 3
        }

        /// <summary>
        /// Error code from the worker resume check or from the queueing call. Null means neither
        /// step recorded an error.
        /// </summary>
        private FormsErrorCode? workerResumeStatusError = null;

        private ApprovalResumeStatus approvalResumeStatus = ApprovalResumeStatus.Normal;

        public string ResumeId { get; set; }

        public string ActionName { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Task Name
        /// </summary>
        public string TaskName { get; set; }

        public string UserSid { get; set; }

        public string BusinessProcessName { get; set; }

        public string EncryptedString { get; set; }


        /// <summary>
        /// Only the parameterized constructor sets this, so CheckDataAndPerform and
        /// CheckApprovalStatus depend on that constructor having been used.
        /// </summary>
        private EmailApprovalRepository emailApprovalRepo;

        public DirectApprovalTypeResponse TypeOfResponse { get; set; }

        /// <summary>
        /// The action already recorded on the email approval record, saved so the in-queue message
        /// can name it.
        /// </summary>
        private string existingActionName;

        public DirectApprovalModel() { }

        /// <summary>
        /// Initialize the direct approval model with linkData JsonObject
        /// </summary>
        /// <param name="routingResumeId"></param>
        /// <param name="linkData"></param>
        public DirectApprovalModel(string routingResumeId, string m, DirectApprovalLinkData linkData)
        {
            ResumeId = routingResumeId;
            EncryptedString = m;
            ActionName = linkData.Action;
            DisplayName = linkData.DisplayName;
            TaskName = linkData.TaskName;
            UserSid = linkData.UserSid;
            // The repository shares the base view model's AppContext with the other repositories
            // this class creates.
            emailApprovalRepo = new EmailApprovalRepository(AppContext);
            workerResumeStatusError = null;
        }

        /// <summary>
        ///     Check whether the resume id is valid and corresponding worker instance status
        ///     Note that no lock is applied to the business process here
        /// </summary>
        private bool CheckWorkerResumeStatus(QuaraZo.EntityModels.cf_users user)
        {
            try
            {
                var resume = new WorkerInstanceToResumeRepository(AppContext).
                    GetandVerifyWorkerInstanceToResume(ResumeId, user.user_id, out var ex);

                // Only a missing resume is mapped to INVALID_RESUME_ID here. An LFFormsException
                // thrown by the lookup is caught below, and its own code is kept.
                if (ex != null && ex.GetErrorCode() == FormsErrorCode.WorkerResumeMissing)
                {
                    workerResumeStatusError = FormsErrorCode.INVALID_RESUME_ID;
                    return false;
                }

                // worker instance status cannot be suspended
                if (resume.draft_id.HasValue)
                {
                    workerResumeStatusError = FormsErrorCode.DRAFT_SUSPENDED;
                    return false;
                }

                // The null-conditional chain sends any missing link between the resume and its
                // business process to the same error.
                if (resume.cf_bp_worker_instances?.cf_bp_main_instances?.cf_bp_processes?.cf_business_processes == null)
                {
                    workerResumeStatusError = FormsErrorCode.USER_HAS_NO_APPLICABLE_TASK;
                    return false;
                }

                // Not ready yet or is not published yet
                var bp = resume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.cf_business_processes;
                if (!bp.IsPublished)
                {
                    // The process name is saved so GetMessageBodyOnError can format it into the
                    // WORKER_INSTANCE_BP_NOT_AVAILABLE message.
                    BusinessProcessName = bp.name;
                    // a more insightful error message
                    workerResumeStatusError = FormsErrorCode.WORKER_INSTANCE_BP_NOT_AVAILABLE;
                    return false;
                }

                return true;
            }
            catch (LFFormsException e)
            {
                workerResumeStatusError = e.GetErrorCode();
                return false;
            }
        }

        private bool CheckEmailApproval(QuaraZo.EntityModels.cf_users user)
        {
            // The status is reset first, so a repeated call does not keep an earlier result.
            approvalResumeStatus = ApprovalResumeStatus.Normal;
            var resumeRecord = emailApprovalRepo.Find(ResumeId);

            if (resumeRecord == null) {
                approvalResumeStatus = ApprovalResumeStatus.ResumeIdNotFound;
            }
            else if (resumeRecord.action_name != null)
            {
                existingActionName = resumeRecord.action_name;
                if (resumeRecord.action_by == user.user_id)
                {
                    // This branch also overrides the StatusCheckFailed response set by
                    // CheckDataAndPerform, so GetMessageBody shows the in-queue text.
                    TypeOfResponse = DirectApprovalTypeResponse.InQueueAlready;
                    approvalResumeStatus = ApprovalResumeStatus.InQueueByMe;
                } else
                {
                    approvalResumeStatus = ApprovalResumeStatus.InQueueByOthers;
                }
            }
            // True only when the record exists and has no action recorded yet.
            return approvalResumeStatus == ApprovalResumeStatus.Normal;
        }

        private void PerformDirectApproval(QuaraZo.EntityModels.cf_users user)
        {
            // ViaEmailButton marks the item as coming from the email link. The user's latest
            // snapshot is sent rather than the entity itself.
            var approvalItem = new DirectApprovalItem()
            {
                User = user.GetLatestSnapshot(),
                Action = ActionName,
                ResumeId = ResumeId,
                ViaEmailButton = true
            };

            var checkService = new ApprovalPreCheckService(AppContext, approvalItem);
            try
            {
                // Outside a request HttpContext.Current is null, and the client IP is passed as an
                // empty string.
                string clientIp = HttpContext.Current != null ? GetHostHelper.GetIp(HttpContext.Current.Request) : string.Empty;
                checkService.CompleteEmailApprovalViaLink( clientIp, DnsUtil.GetFQDN());
                TypeOfResponse = DirectApprovalTypeResponse.SentToQueue;
            } catch (LFFormsException e)
            {
                // Only LFFormsException is caught. TypeOfResponse then stays StatusCheckFailed, so
                // the stored code reaches GetMessageBodyOnError. Any other exception propagates to
                // the caller.
                workerResumeStatusError = e.GetErrorCode();
            }
          

        }


        /// <summary>
        /// Check whether the current user match the userSid
        /// </summary>
        public void CheckDataAndPerform()
        {
            // When link approval is disabled, no user lookup or checks run.
            if (IsEmailApprovalViaLinkEnabled())
            {
                var repo = new UserRepository(AppContext);
                var user = repo.GetUserBySID(UserSid);
                if (user == null)
                {
                    TypeOfResponse = DirectApprovalTypeResponse.GeneralError;
                    return;
                }
                else
                {
                    // The response is set before the checks, so any check that returns false
                    // leaves StatusCheckFailed, unless CheckEmailApproval sets InQueueAlready.
                    TypeOfResponse = DirectApprovalTypeResponse.StatusCheckFailed;
                    // Order matters: the worker resume must be valid and its process published
                    // before the email approval record is read and the action queued.
                    if (CheckWorkerResumeStatus(user))

                    {
                        if (CheckEmailApproval(user))
                        {
                            PerformDirectApproval(user);
                        }
                    }
                }
            }
            else {
                TypeOfResponse = DirectApprovalTypeResponse.DirectApprovalNotAllowed;
            }
        }

        public string GetMessageTitle()
        {
            // Every response other than GeneralError gets the task header, for example with
            // TaskName and DisplayName filled in.
            if (TypeOfResponse == DirectApprovalTypeResponse.GeneralError)
            { 
                return Resources.STR_DIRECT_APPROVAL_HEADER_ERROR;
            }
            return string.Format(Resources.STR_DIRECT_APPROVAL_HEADER, TaskName, DisplayName);
        }

        private string GetMessageBodyOnError()
        { 
            var errorRetriever = new ErrorMessageRetrievalService();
          
            // Queue states take precedence over the worker error code. They are only set once the
            // worker check has passed.
            switch (approvalResumeStatus)
            {
                case ApprovalResumeStatus.ResumeIdNotFound:
                    return Resources.ERR_DIRECT_APPROVAL_GENERAL_ERROR;
                case ApprovalResumeStatus.InQueueByMe:
                    return string.Format(Resources.STR_DIRECT_APPROVAL_STATUS_INQUEUE, existingActionName);
                case ApprovalResumeStatus.InQueueByOthers:
                    return Resources.STR_DIRECT_APPROVAL_STATUS_INQUEUE_BYOTHERS;
            }

            if (workerResumeStatusError != null)
            {
                switch (workerResumeStatusError.Value)
                {
                    case FormsErrorCode.INVALID_RESUME_ID:
                        return Resources.ERR_INVALID_RESUME_ID_HIDE_ID;
                    case FormsErrorCode.NOTIF_TASK_CANCEL:
                        return Resources.STR_NOTIFICATION_TASK_CANCEL;
                    case FormsErrorCode.WORKER_INSTANCE_COMPLETED:
                        return Resources.ERR_DIRECT_APPROVAL_TASK_COMPLETED;
                    case FormsErrorCode.WORKER_INSTANCE_BP_NOT_AVAILABLE:
                        // These two messages are format strings that need BusinessProcessName or
                        // ActionName filled in; other codes use the retrieved message as is.
                        return string.Format(errorRetriever.GetErrorMessage(workerResumeStatusError.Value), BusinessProcessName);
                    case FormsErrorCode.NO_ACTION:
                        return string.Format(errorRetriever.GetErrorMessage(workerResumeStatusError.Value), ActionName);
                    default:
                        return errorRetriever.GetErrorMessage(workerResumeStatusError.Value);
                }
            }
            // Reached when no queue state and no worker error were recorded.
            return Resources.ERR_DIRECT_APPROVAL_GENERAL_ERROR;
        }

        public string GetMessageBody() {
        
            switch (TypeOfResponse)
            {
                case DirectApprovalTypeResponse.SentToQueue:
                    return string.Format(Resources.STR_DIRECT_APPROVAL_STATUS_PROCESSING, ActionName);
                case DirectApprovalTypeResponse.InQueueAlready:
                    return string.Format(Resources.STR_DIRECT_APPROVAL_STATUS_INQUEUE, existingActionName);
                case DirectApprovalTypeResponse.StatusCheckFailed:
                    return GetMessageBodyOnError();
                case DirectApprovalTypeResponse.DirectApprovalNotAllowed:
                    return Resources.ERR_DIRECT_APPROVAL_STATUS_SERVER_DISABLED;
                case DirectApprovalTypeResponse.GeneralError:
                    return Resources.ERR_DIRECT_APPROVAL_GENERAL_ERROR;
                // An unset or unknown response yields an empty body.
                default:
                    return string.Empty;
            }
        }


        public bool CheckApprovalStatus() {
          
            // Returns true when no email approval record exists for ResumeId.
            var resumeRecord = emailApprovalRepo.Find(ResumeId);

            return resumeRecord == null;
        }
    }
}
