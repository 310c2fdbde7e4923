using System.IO;
using System.Xml.Serialization;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The mail settings of the forms server, kept as XML in the settings record (<c>cf_settings.setting</c>):
    /// the SMTP server the notifications go out through, and the mailbox that email approvals are read from.
    /// The passwords and the client secret are kept encrypted (<see cref="LFEncryptionProvider"/>).
    /// </summary>
    [XmlRoot("EmailParam")]
    public class EmailParam
    {
        /// <summary>The SMTP server.</summary>
        public string SMTPServer { get; set; }

        /// <summary>The SMTP port.</summary>
        public int EmailPort { get; set; }

        /// <summary>Whether SMTP goes over SSL.</summary>
        public bool EmailUseSSL { get; set; }

        /// <summary>The SMTP user.</summary>
        public string EmailUserName { get; set; }

        /// <summary>The SMTP password, encrypted.</summary>
        public string EmailPassword { get; set; }

        /// <summary>The address notifications are sent from.</summary>
        public string EmailSender { get; set; }

        /// <summary>The mail server of the approval mailbox.</summary>
        public string ApprovalSMTPServer { get; set; }

        /// <summary>The port of the approval mailbox's server.</summary>
        public int ApprovalEmailPort { get; set; }

        /// <summary>Whether the approval mailbox is read over SSL.</summary>
        public bool ApprovalEmailUseSSL { get; set; }

        /// <summary>The approval mailbox's user.</summary>
        public string ApprovalEmailUserName { get; set; }

        /// <summary>The domain user that reads a shared approval mailbox.</summary>
        public string ApprovalDomainUsername { get; set; }

        /// <summary>The approval mailbox's password, encrypted.</summary>
        public string ApprovalEmailPassword { get; set; }

        /// <summary>The folder approvals are read from.</summary>
        public string ApprovalEmailInbox { get; set; }

        /// <summary>How often (minutes) the approval mailbox is read.</summary>
        public int ApprovalEmailInterval { get; set; }

        /// <summary>Whether the approval mailbox is a shared mailbox.</summary>
        public bool ApprovalEmailUsedAsSharedMail { get; set; }

        /// <summary>How the approval mailbox signs in (an <c>EmailAuthMode</c>).</summary>
        public int ApprovalAuthMode { get; set; }

        /// <summary>The OAuth client of the approval mailbox.</summary>
        public string ApprovalClientId { get; set; }

        /// <summary>The OAuth client secret, encrypted.</summary>
        public string ApprovalClientSecret { get; set; }

        /// <summary>The OAuth tenant.</summary>
        public string ApprovalTenantId { get; set; }

        /// <summary>The OAuth token cache.</summary>
        public string ApprovalTokenCache { get; set; }

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(EmailParam));

        /// <summary>
        /// Reads the settings from their XML.
        /// </summary>
        public static EmailParam Deserialize(string setting)
        {
            using (StringReader reader = new StringReader(setting))
            {
                return (EmailParam)Serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// A message to be sent with the SMTP settings in <paramref name="setting"/>: server, port, SSL, user,
        /// the decrypted password and the sender; the caller adds recipients, title, content and attachments.
        /// </summary>
        public static EmailMessage GetEmailMessage(string setting)
        {
            EmailParam param = Deserialize(setting);
            return new EmailMessage
            {
                SMTPServer = param.SMTPServer,
                Port = param.EmailPort,
                UseSSL = param.EmailUseSSL,
                UserName = param.EmailUserName,
                Password = LFEncryptionProvider.Decrypt(param.EmailPassword),
                EmailSender = param.EmailSender
            };
        }
    }
}
