/*
 * Builds a MailMessage from an EmailMessage and sends it with SmtpClient; EmailDeliverFactory adds
 * retries and background sending on top. Recipients are checked first, so a mail without a valid
 * address fails before any body, attachment or server work. The configured pickup directory is
 * applied before the message's own server settings, because those settings apply only while
 * delivery stays on the network. The background path disposes the message's attachments when it
 * finishes, whether sending succeeded or not.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.Threading.Tasks;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Sends a mail with <see cref="System.Net.Mail"/>. The configuration's mail settings
    /// (system.net/mailSettings) come first: where they deliver to a pickup directory, the mail is written
    /// there; else it goes to the SMTP server the mail's settings name.
    /// </summary>
    public class EmailDeliver
    {
        /// <summary>
        /// Sends <paramref name="message"/> now. A recipient address that is not valid fails with
        /// <see cref="FormsErrorCode.EmailInvalidRecipient"/>; any other failure is thrown as it is.
        /// </summary>
        public void DeliverEmailSync(EmailMessage message)
        {
            using (MailMessage mail = new MailMessage())
            using (SmtpClient client = new SmtpClient())
            {
                // The MailAddress constructor throws FormatException for a malformed address. The
                // sender is parsed inside this try too, so a bad sender is also reported as
                // EmailInvalidRecipient.
                try
                {
                    if (!string.IsNullOrEmpty(message.EmailSender))
                    {
                        mail.From = new MailAddress(message.EmailSender);
                    }
                    foreach (string recipient in (message.EmailRecipients ?? new string[0]).Where(r => !string.IsNullOrWhiteSpace(r)))
                    {
                        mail.To.Add(new MailAddress(recipient.Trim()));
                    }
                }
                catch (FormatException ex)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.EmailInvalidRecipient);
                }
                // Reached when every entry was blank or the list was empty.
                if (mail.To.Count == 0)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.EmailInvalidRecipient);
                }
                mail.Subject = message.EmailTitle ?? string.Empty;
                mail.Body = message.EmailContent ?? string.Empty;
                // The content is always sent as HTML.
                mail.IsBodyHtml = true;
                if (message.Attachments != null)
                {
                    // Null attachments and attachments without data are skipped rather than
                    // failing the mail.
                    foreach (AttachmentData attachment in message.Attachments.Where(a => a != null && a.Data != null))
                    {
                        mail.Attachments.Add(new Attachment(attachment.Data, attachment.Name));
                    }
                }

                // Mono's SmtpClient does not read the delivery method of the configuration: apply it here.
                SmtpSection settings = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                // In pickup-directory mode the mail is written as a file. CreateDirectory does
                // nothing if the folder exists, and it keeps the write from failing on a missing
                // folder.
                if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                    Directory.CreateDirectory(client.PickupDirectoryLocation);
                }
                // The message's own sender wins; the configured From is used only when the message
                // had none.
                if (mail.From == null && settings != null && !string.IsNullOrEmpty(settings.From))
                {
                    mail.From = new MailAddress(settings.From);
                }
                // The message's server, port, SSL flag and credentials are used only for network
                // delivery. A port of 0 or less keeps the client's default, and credentials are
                // set only when a user name is given.
                if (client.DeliveryMethod == SmtpDeliveryMethod.Network && !string.IsNullOrEmpty(message.SMTPServer))
                {
                    client.Host = message.SMTPServer;
                    if (message.Port > 0)
                    {
                        client.Port = message.Port;
                    }
                    client.EnableSsl = message.UseSSL;
                    if (!string.IsNullOrEmpty(message.UserName))
                    {
                        client.Credentials = new NetworkCredential(message.UserName, message.Password);
                    }
                }
                try
                {
                    client.Send(mail);
                }
                catch (SmtpFailedRecipientException ex)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.EmailInvalidRecipient);
                }
            }
        }
    }

    /// <summary>
    /// Sends the application's mails, now or in the background.
    /// </summary>
    public interface IEmailDeliverFactory
    {
        /// <summary>Sends <paramref name="message"/> now; a failure is thrown.</summary>
        void DeliverEmailSync(IEntityContext context, EmailMessage message);

        /// <summary>Sends <paramref name="message"/> in the background; a failure is logged.</summary>
        void DeliverEmailAsync(IEntityContext context, EmailMessage message);
    }

    /// <inheritdoc/>
    public class EmailDeliverFactory : IEmailDeliverFactory
    {
        /// <summary>
        /// The total number of tries, counting the first.
        /// </summary>
        private const int Attempts = 3;
        private static readonly EmailDeliverFactory _Current = new EmailDeliverFactory();

        /// <summary>The factory.</summary>
        public static EmailDeliverFactory Current
        {
            get { return _Current; }
        }

        /// <inheritdoc/>
        public void DeliverEmailSync(IEntityContext context, EmailMessage message)
        {
            // The loop ends on a successful return or when an exception escapes the filter. For
            // example, with retry enabled, failures on tries 1 and 2 are logged as warnings, and
            // on try 3 attempt < 3 is false, so that exception is thrown.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    new EmailDeliver().DeliverEmailSync(message);
                    return;
                }
                catch (SmtpException ex) when (message.AutoRetryWithinFactory && attempt < Attempts && !(ex is SmtpFailedRecipientException))
                {
                    FormsLoggingService.Current.HandleWarning(context, ex);
                }
            }
        }

        /// <inheritdoc/>
        public void DeliverEmailAsync(IEntityContext context, EmailMessage message)
        {
            // Returns at once. The task uses context and message after this method returns, so
            // both must stay usable until it ends.
            Task.Run(() =>
            {
                try
                {
                    DeliverEmailSync(context, message);
                }
                catch (Exception ex)
                {
                    // A failure is logged and not rethrown; the caller never sees it.
                    FormsLoggingService.Current.HandleError(context, ex);
                }
                finally
                {
                    // Runs after success or failure, so the attachments cannot be reused once this
                    // method has been called. The sync path leaves them to the caller.
                    message.Attachments?.ForEach(a => a?.Dispose());
                }
            });
        }
    }
}
