using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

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
    }
}
