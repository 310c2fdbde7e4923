using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using FormsResource.Properties;
using Newtonsoft.Json;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing;

namespace FormsModel.DomainServices
{
    /// <summary>
    /// Checks an answer given to a task outside its form (a reply to the task's approval e-mail) and completes the task
    /// with it: the answer's action is one of the task's buttons, the one who answers may act on the task, and the task
    /// was not answered so already; the task is then submitted to the routing engine with that action and comment.
    /// </summary>
    public class ApprovalPreCheckService
    {
        private readonly IEntityContext _AppContext;
        private readonly EmailApprovalItem _EmailApprovalItem;

        public ApprovalPreCheckService(IEntityContext appContext, EmailApprovalItem emailApprovalItem)
        {
            _AppContext = appContext;
            _EmailApprovalItem = emailApprovalItem;
        }

        /// <summary>
        /// Completes the task the approval e-mail answers, as its sender (one of the task's approvers, found by the e-mail
        /// address), with the action the reply's first line names (the text of one of the task's approve, reject or submit
        /// buttons, in any case) and its comment. The answer is recorded (email_approval_to_resume) and the task submitted
        /// to the routing engine, which is waited for when <paramref name="sync"/>. Throws why the answer is refused.
        /// </summary>
        public void CompleteEmailApproval(string ipAddress, bool sync)
        {
            EmailApprovalItem item = _EmailApprovalItem;
            cf_user_snapshot sender = new UserRepository(_AppContext).GetNormalUserByEmailAndResumeId(item.SubmitterEmail, item.ResumeId);
            if (sender == null || !sender.user_id.HasValue)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM);
            }
            Complete(sender.user_id.Value, ipAddress, null, sync);
        }

        /// <summary>
        /// Completes the task a direct-approval link answers, as the link's user (a <see cref="DirectApprovalItem"/>), with the
        /// button the link presses; the task is handed to the routing engine without waiting (queued). <paramref name="serverName"/>
        /// is the forms server the link was opened on. Throws why the answer is refused.
        /// </summary>
        public void CompleteEmailApprovalViaLink(string ipAddress, string serverName)
        {
            var item = (DirectApprovalItem)_EmailApprovalItem;
            if (item.User == null || !item.User.user_id.HasValue)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM);
            }
            Complete(item.User.user_id.Value, ipAddress, serverName, false);
        }

        /// <summary>
        /// Completes the task a direct approval from the task list answers, as the item's user, with the button it names;
        /// the task is handed to the routing engine, which is waited for when <paramref name="sync"/>. False when the
        /// item names no button; throws why the answer is refused. <paramref name="userAgent"/> and
        /// <paramref name="correlationId"/> (one for the request's tasks) go to the forms log with the answer.
        /// </summary>
        public bool CompleteDirectApproval(string ipAddress, bool sync, string userAgent, Guid correlationId, string serverName)
        {
            var item = (DirectApprovalItem)_EmailApprovalItem;
            if (string.IsNullOrWhiteSpace(item.Action))
            {
                return false;
            }
            if (item.User == null || !item.User.user_id.HasValue)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM);
            }
            Complete(item.User.user_id.Value, ipAddress, serverName, sync);
            FormsLoggingService.Current.LogInfo("Direct approval {0}: task {1} answered \"{2}\" by user {3} ({4}, {5})", nameof(CompleteDirectApproval),
                correlationId, item.ResumeId, item.Action, item.User.user_id, ipAddress, userAgent);
            return true;
        }

        private void Complete(int userId, string ipAddress, string formsHost, bool sync)
        {
            EmailApprovalItem item = _EmailApprovalItem;
            LFFormsException refusal;
            cf_bp_worker_instnc_to_resume task = new WorkerInstanceToResumeRepository(_AppContext).GetandVerifyWorkerInstanceToResume(item.ResumeId, userId, out refusal);
            if (refusal != null)
            {
                throw refusal;
            }

            var approvals = new EmailApprovalRepository(_AppContext);
            email_approval_to_resume answered = approvals.Find(item.ResumeId);
            if (answered != null && answered.action_name != null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_LFRL_STEP_ALREADY_COMPLETED);
            }

            string action = GetTaskAction(task, item.Action);
            if (action == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DIRECT_APPROVAL_INVALID_ACTION);
            }

            approvals.UpdateAction(item.ResumeId, userId, action);
            _AppContext.Commit();

            var request = new RoutingRequestParameters
            {
                ProcessWorkerInstanceId = task.worker_instance_id,
                MainProcessInstanceId = task.cf_bp_worker_instances.bp_instance_id,
                CurrentStepId = task.step_id,
                LastSubmissionId = task.last_submission_id ?? 0,
                CurrentLogonUser = userId,
                FormsHost = formsHost,
                ActionComment = item.Comment,
                ProcessDataSet = new SubmissionDataSet
                {
                    HeaderData = new SubmissionHeaderData
                    {
                        UserId = userId,
                        Action = action,
                        Comment = item.Comment,
                        IpAddress = ipAddress,
                        PrevSubmissionId = task.last_submission_id ?? 0,
                        SubmissionUniqueId = Guid.NewGuid().ToString(),
                        CreationDate = DateTime.UtcNow
                    },
                    AttributeDataSet = new SubmissionAttributeData[0]
                }
            };
            ((IRoutingEngineServiceProxy)new RoutingEngineServiceProxy()).TriggerRouting(request, sync, 0);
        }

        /// <summary>The button of the task's step whose text the answer names (in any case, spaces around ignored), or null.</summary>
        private string GetTaskAction(cf_bp_worker_instnc_to_resume task, string answer)
        {
            cf_bp_steps step = task.cf_bp_worker_instances?.cf_bp_steps
                ?? _AppContext.GetPersistenceContext().cf_bp_steps.FirstOrDefault(s => s.step_id == task.step_id);
            if (step == null || string.IsNullOrWhiteSpace(answer))
            {
                return null;
            }
            UserTask userTask = JsonConvert.DeserializeObject<UserTask>(step.definition_json);
            return new[] { userTask.ApproveButtonText, userTask.RejectButtonText, userTask.SubmitButtonText }
                .FirstOrDefault(text => !string.IsNullOrEmpty(text) && string.Equals(text.Trim(), answer.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tells the sender of an approval e-mail that the answer could not be carried out, and why: a mail from the
        /// approval notification address (the approval mailbox when there is none), through the server's mail settings.
        /// </summary>
        public void EmailErrorBack(string submitterEmail, string approvalEmailAddress, string notificationEmailAddress, Exception ex)
        {
            if (string.IsNullOrEmpty(submitterEmail))
            {
                return;
            }
            EmailMessage message = EmailParam.GetEmailMessage(cf_settings.GetSettingsConfig(_AppContext).setting);
            message.EmailSender = string.IsNullOrEmpty(notificationEmailAddress) ? approvalEmailAddress : notificationEmailAddress;
            message.EmailRecipients = new[] { submitterEmail };
            message.EmailTitle = Resources.STR_DIRECT_APPROVAL_HEADER_ERROR;
            message.EmailContent = Resources.ERR_DIRECT_APPROVAL_GENERAL_ERROR + Environment.NewLine + ex.Message;
            EmailDeliverFactory.Current.DeliverEmailAsync(_AppContext, message);
        }
    }
}
