using System.Linq;
using FormsResource.Properties;
using Newtonsoft.Json;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.Routing;

namespace E_Forms.Classes
{
    /// <summary>Sends the mails the forms send to their users from the web application.</summary>
    public class EmailSendService
    {
        private readonly IEntityContext _AppContext;

        public EmailSendService(IEntityContext appContext)
        {
            _AppContext = appContext;
        }

        /// <summary>
        /// Tells <paramref name="emailAddress"/> that a draft of the form was saved, with the link that reopens it
        /// (<paramref name="host"/> followed by form/resume/{form}/{submission}); through the server's mail settings.
        /// </summary>
        public void SendEmailForNewDraft(cf_bp_steps step, int formId, int submissionId, string emailAddress, string host, string timezone, cf_user_snapshot userSnapshot)
        {
            if (string.IsNullOrEmpty(emailAddress))
            {
                return;
            }
            string resumeLink = host + "form/resume/" + formId + "/" + submissionId;
            EmailMessage message = EmailParam.GetEmailMessage(cf_settings.GetSettingsConfig(_AppContext).setting);
            message.EmailRecipients = new[] { emailAddress };
            message.EmailTitle = Resources.STR_TITLE_SAVE_DRAFT + (step == null ? string.Empty : ": " + step.name);
            message.EmailContent = Resources.STR_YOUR_RESPONSE_SAVED + " <a href='" + resumeLink + "'>" + Resources.STR_RESUME_DRAFT_LINK + "</a><br><br>"
                + Resources.STR_YOUR_RESPONSE_SAVED_NOTE;
            EmailDeliverFactory.Current.DeliverEmailAsync(_AppContext, message);
        }

        /// <summary>
        /// Mails the task's notification again to those it waits for: its owner when it is claimed, else its approvers (the
        /// users, and the current members of the teams); the subject and body of the step's notification (its name when
        /// it has none), through the server's mail settings.
        /// </summary>
        public void SendEmailForResendNotification(cf_bp_worker_instances instance, cf_bp_worker_instnc_to_resume wr)
        {
            cf_settings settings = cf_settings.GetEmailConfig(_AppContext);
            string[] recipients = (wr.task_owner_snapshot != null ? new[] { wr.task_owner_snapshot.email }
                : wr.cf_bp_instance_approvers.Where(a => a.cf_user_snapshot != null).Select(a => a.cf_user_snapshot.email)
                    .Concat(wr.cf_bp_instance_approvers.Where(a => a.team != null && a.cf_user_snapshot == null)
                        .SelectMany(a => a.team.team_member.Where(m => m.leave_date == null).Select(m => m.cf_users.email))))
                .Where(e => !string.IsNullOrEmpty(e)).Distinct().ToArray();
            if (settings == null || recipients.Length == 0)
            {
                return;
            }
            UserTask task = JsonConvert.DeserializeObject<UserTask>(instance.cf_bp_steps.definition_json);
            EmailMessage message = EmailParam.GetEmailMessage(settings.setting);
            message.EmailRecipients = recipients;
            message.EmailTitle = (string)task?.EmailNotification?["subject"] ?? wr.step_name;
            message.EmailContent = (string)task?.EmailNotification?["body"] ?? wr.step_name;
            EmailDeliverFactory.Current.DeliverEmailAsync(_AppContext, message);
        }
    }
}
