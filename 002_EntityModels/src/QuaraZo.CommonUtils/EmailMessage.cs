using System.Collections.Generic;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// A mail to send: the SMTP server to send it through, the sender, the recipients, the title, the
    /// content (HTML) and the attachments.
    /// </summary>
    public class EmailMessage
    {
        /// <summary>The SMTP server.</summary>
        public string SMTPServer { get; set; }

        /// <summary>The SMTP port.</summary>
        public int Port { get; set; }

        /// <summary>Whether SMTP goes over SSL.</summary>
        public bool UseSSL { get; set; }

        /// <summary>The SMTP user.</summary>
        public string UserName { get; set; }

        /// <summary>The SMTP password.</summary>
        public string Password { get; set; }

        /// <summary>The sender's address.</summary>
        public string EmailSender { get; set; }

        /// <summary>The recipients' addresses.</summary>
        public string[] EmailRecipients { get; set; }

        /// <summary>The title.</summary>
        public string EmailTitle { get; set; }

        /// <summary>The content.</summary>
        public string EmailContent { get; set; }

        /// <summary>The attachments.</summary>
        public List<AttachmentData> Attachments { get; set; }

        /// <summary>Whether <see cref="EmailDeliverFactory"/> tries again when the mail server fails.</summary>
        public bool AutoRetryWithinFactory { get; set; }
    }
}
