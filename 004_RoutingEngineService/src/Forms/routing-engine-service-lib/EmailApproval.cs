/*
 * Runs a background service that reads approval replies from an IMAP mailbox and turns them into
 * approval actions on forms. ServiceStart launches a controller thread, which starts a polling
 * thread and a processing thread that share a blocking queue. Polling reloads the mailbox settings
 * from the database, logs in with a password or a Microsoft 365 OAuth2 token, and adds a queue
 * item for each unseen reply that references a notification carrying an X-LFFORMS header;
 * processing hands each item to the approval service. ServiceStop clears the start flag and wakes
 * the controller, which stops polling first, completes the queue so processing drains and exits,
 * and then ends. The parsed settings sit behind a reader-writer lock, and TestEmailApproval checks
 * a candidate configuration by connecting and logging in once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.Microsoft365OAuth2;
using QuaraZo.EntityModels;
using Limilabs.Client;
using Limilabs.Client.IMAP;
using Limilabs.Mail;
using WebCommonCtrls;
using FormsModel.DomainServices;
using FormsModel.SharedContracts;
using FormsModel.SharedContracts.Base;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Process-wide single instance reached through Current; the private constructor stops other
    /// code from creating a second one, so the threads, queue and settings below all belong to that
    /// one object.
    /// </summary>
    public sealed class EmailApproval : ISelfManagedService
    {
        /// <summary>
        /// Milliseconds the controller waits for each worker thread to join before aborting it; ten
        /// times this value, 30,000 ms, is the pause after a database failure in processing.
        /// </summary>
        private const int BUFFER_TIMEOUT = 3000;
        /// <summary>
        /// Lazy defers building the instance until Current is first read, and its default
        /// thread-safe mode gives concurrent first readers the same object.
        /// </summary>
        private static Lazy<EmailApproval> Instance = new Lazy<EmailApproval>(() => { return new EmailApproval(); });
        /// <summary>
        /// U+00A0 as a one-character string; the body parser skips a line holding only this
        /// character and replaces it with an ordinary space in the action text.
        /// </summary>
        private static string NonBreakingSpace = Convert.ToChar(160).ToString();
        /// <summary>
        /// Matches a line made only of underscores, spaces and hyphens, such as "-----" or "__ __",
        /// which the body parser skips while it looks for a comment; "--- x" does not match.
        /// </summary>
        private static readonly Regex ReplyChainSplitterRegex = new Regex("^[_ -]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Controller thread, created by ServiceStart and joined by ServiceStop.
        /// </summary>
        private Thread approvalThread = null;
        /// <summary>
        /// Wakes the controller; as an AutoResetEvent it resets after releasing one wait, so each
        /// Set runs one pass of the controller loop.
        /// </summary>
        private AutoResetEvent approvalEvent = new AutoResetEvent(false);
        private Thread processThread = null;
        private Thread pollingThread = null;
        /// <summary>
        /// Set by the controller at stop and by SetEmailApproval; a signal during the polling wait
        /// ends that pass without a mailbox check, so the next pass rereads the settings at once.
        /// </summary>
        private AutoResetEvent pollingEvent = new AutoResetEvent(false);
        /// <summary>
        /// Last raw settings string that was parsed; the settings are rebuilt only when the stored
        /// string differs, and clearing this value forces a rebuild on the next successful read.
        /// </summary>
        private string SettingsValue = string.Empty;
        /// <summary>
        /// Read by the controller after each wake-up: true starts the worker threads, false stops
        /// them and ends the controller loop.
        /// </summary>
        private bool approvalStart = false;
        /// <summary>
        /// Loop condition of the polling thread; the controller sets it before starting that thread
        /// and clears it when stopping.
        /// </summary>
        private bool pollingStart = false;
        /// <summary>
        /// Parsed settings, or null before the first load and after a failed settings read; always
        /// replaced as a whole object under the write lock and never edited in place.
        /// </summary>
        private EmailApprovalParam approvalParam;
        /// <summary>
        /// Queue between the polling thread (producer) and the processing thread (consumer);
        /// created anew on each start and marked complete on stop.
        /// </summary>
        private BlockingCollection<EmailApprovalItem> approvalItems;
        /// <summary>
        /// Guards approvalParam: the public properties read under the read lock, and the polling
        /// thread replaces or clears it under the write lock.
        /// </summary>
        private ReaderWriterLockSlim approvalParamLock = new ReaderWriterLockSlim();
        public static EmailApproval Current => Instance.Value;

        /// <summary>
        /// Policy errors that ValidateSSL tolerates; with None, a certificate is accepted only when
        /// validation reports no error at all.
        /// </summary>
        private static SslPolicyErrors SSLValidateIgnoredErrors = SslPolicyErrors.None;

        /// <summary>
        /// Mailbox user name from the current settings, or empty when none are loaded; processing
        /// also passes it to the error reply.
        /// </summary>
        public string EmailAddressForEmailApproval
        {
            get
            {
                approvalParamLock.EnterReadLock();
                try
                {
                    return approvalParam != null ? approvalParam.ApprovalEmailUserName : string.Empty;
                }
                finally
                {
                    approvalParamLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Comes from the EmailSender field of the stored settings (see the mapping in
        /// PollingEmailInternal), or empty when none are loaded.
        /// </summary>
        public string EmailAddressForEmailApprovalNotification
        {
            get
            {
                approvalParamLock.EnterReadLock();
                try
                {
                    return approvalParam != null ? approvalParam.ApprovalEmailNotification : string.Empty;
                }
                finally
                {
                    approvalParamLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// True only when settings are loaded and pass IsValid; it turns false whenever a settings
        /// read fails, because polling then clears approvalParam.
        /// </summary>
        public bool EmailApprovalEnabled
        {
            get
            {
                approvalParamLock.EnterReadLock();
                try
                {
                    return approvalParam != null && approvalParam.IsValid;
                }
                finally
                {
                    approvalParamLock.ExitReadLock();
                }
            }
        }

        private EmailApproval()
        {
        }

        /// <summary>
        /// Thread entry point: ParameterizedThreadStart passes the instance as object, so it is
        /// cast back before running the controller loop.
        /// </summary>
        private static void ApprovalEmail(object parameter)
        {
            EmailApproval emailApproval = parameter as EmailApproval;
            emailApproval.ApprovalEmailInternal();
        }

        /// <summary>
        /// Entry point of the processing thread; an exception that escapes the whole processing
        /// loop is logged here with a context of its own, after which this thread ends.
        /// </summary>
        private static void ProcessEmail(object parameter)
        {
            using (LFFormsEntities dbContext = new LFFormsEntities())
            using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
            {
                try
                {
                    EmailApproval emailApproval = parameter as EmailApproval;
                    emailApproval.ProcessEmailInternal();
                }
                catch (Exception processEmailException)
                {
                    FormsLoggingService.Current.HandleError(routingContext, processEmailException);
                }
            }
        }

        private static void PollingEmail(object parameter)
        {
            EmailApproval emailApproval = parameter as EmailApproval;
            emailApproval.PollingEmailInternal();
        }

        /// <summary>
        /// Controller loop: each wait handles one start or stop request, and the service is marked
        /// available in the registry before the first wait.
        /// </summary>
        private void ApprovalEmailInternal()
        {
            WCFServiceRegistry.EmailApproval = WCFServiceStatus.Available;
            while (true)
            {
                try
                {
                    // Blocks until ServiceStart or ServiceStop sets the event; approvalStart then
                    // picks the branch.
                    approvalEvent.WaitOne();
                    using (LFFormsEntities dbContext = new LFFormsEntities())
                    using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                    {
                        if (approvalStart)
                        {
                            // A fresh queue on each start, because a queue already marked complete
                            // by an earlier stop rejects new items.
                            approvalItems = new BlockingCollection<EmailApprovalItem>(new ConcurrentQueue<EmailApprovalItem>());
                            try
                            {
                                // Set before the thread starts so its while loop does not end on
                                // the first check.
                                pollingStart = true;
                                pollingThread = new Thread(PollingEmail)
                                {
                                    IsBackground = true,
                                    Name = "EmailApprovalPollingEmail"
                                };
                                pollingThread.Start(this);
                            }
                            catch (Exception pollingEmailException)
                            {
                                FormsLoggingService.Current.HandleError(routingContext, pollingEmailException);
                                pollingThread = null;
                            }

                            try
                            {
                                // The processing thread takes this thread's culture and UI
                                // culture, so culture-dependent work during approval runs under
                                // the same culture as the controller; the polling thread keeps its
                                // default.
                                CultureInfo originalCultureInfo = Thread.CurrentThread.CurrentCulture;
                                processThread = new Thread(ProcessEmail)
                                {
                                    IsBackground = true,
                                    Name = "EmailApprovalProcessEmail",
                                    CurrentUICulture = originalCultureInfo,
                                    CurrentCulture = originalCultureInfo
                                };

                                processThread.Start(this);
                            }
                            catch (Exception processEmailException)
                            {
                                FormsLoggingService.Current.HandleError(routingContext, processEmailException);
                                processThread = null;
                            }
                        }
                        else
                        {
                            try
                            {
                                // Stop order matters: polling stops first so nothing new is
                                // queued, then the queue is completed, then processing is awaited.
                                pollingStart = false;
                                // Wakes the polling thread from its interval wait so it sees
                                // pollingStart false without sleeping out a full interval.
                                pollingEvent.Set();
                                // Gives the thread BUFFER_TIMEOUT, 3 seconds, to leave on its own,
                                // for example when it is in the middle of an IMAP session, before
                                // aborting it.
                                if (pollingThread != null && !pollingThread.Join(BUFFER_TIMEOUT))
                                {
                                    pollingThread.Abort();
                                }
                            }
                            catch (Exception fetchEmailException)
                            {
                                FormsLoggingService.Current.HandleError(routingContext, fetchEmailException);
                            }
                            finally
                            {
                                pollingThread = null;
                            }

                            // Once the queue is complete and empty, TryTake in the processing
                            // thread returns false, which ends its loop.
                            approvalItems.CompleteAdding();

                            try
                            {
                                // The processing thread gets the same 3 seconds to finish the
                                // items still queued before it is aborted.
                                if (processThread != null && !processThread.Join(BUFFER_TIMEOUT))
                                {
                                    processThread.Abort();
                                }
                            }
                            catch (Exception processEmailException)
                            {
                                FormsLoggingService.Current.HandleError(routingContext, processEmailException);
                            }
                            finally
                            {
                                processThread = null;
                            }

                            // The stop branch leaves the loop, so the controller thread ends and a
                            // later ServiceStart has to create a new one.
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The context made inside the try is already disposed here, so a new one is
                    // opened for logging; the loop then returns to waiting.
                    using (LFFormsEntities dbContext = new LFFormsEntities())
                    using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                    {
                        FormsLoggingService.Current.HandleError(routingContext, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Consumer loop: blocks with no time limit while the queue is empty and ends once the
        /// queue is completed and drained. Each item gets its own database context and approval
        /// service.
        /// </summary>
        private void ProcessEmailInternal()
        {
            EmailApprovalItem approvalItem;
            while (approvalItems.TryTake(out approvalItem, Timeout.Infinite))
            {
                using (LFFormsEntities dbContext = new LFFormsEntities())
                using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                {
                    ApprovalPreCheckService approvalPreCheckService = new ApprovalPreCheckService(routingContext, approvalItem);
                    try
                    {
                        // Hands the item to the approval service; a failure falls into the handler
                        // below, which splits database outages from all other errors.
                        approvalPreCheckService.CompleteEmailApproval(null, true);
                    }
                    catch (Exception ex)
                    {
                        // Only a SqlException that is the direct inner exception counts as a
                        // database outage; a SqlException thrown on its own, or nested deeper,
                        // takes the error-reply branch.
                        if (ex.InnerException != null && ex.InnerException is SqlException)
                        {
                            // Cannot connect to database. Repush item to queue and resume after 30 seconds.
                            approvalItems.Add(approvalItem);
                            Thread.Sleep(BUFFER_TIMEOUT * 10);
                        }
                        else
                        {
                            // Any other failure is sent back to the reply's sender, using the
                            // current mailbox and notification addresses, and then logged; the
                            // item is not queued again.
                            approvalPreCheckService.EmailErrorBack(approvalItem.SubmitterEmail, EmailAddressForEmailApproval,
                                                    EmailAddressForEmailApprovalNotification, ex);
                            FormsLoggingService.Current.HandleError(routingContext, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Producer loop: each pass reloads the settings, waits for the interval or a signal, and
        /// on timeout scans the mailbox once. An exception ends only the current pass; it is logged
        /// and the loop goes on while pollingStart stays true.
        /// </summary>
        private void PollingEmailInternal()
        {
            while (pollingStart)
            {
                try
                {
                    // Infinite unless a valid interval is found, so with no usable settings the
                    // thread sleeps until pollingEvent is set by SetEmailApproval or by the
                    // controller at stop.
                    int bufferTimeout = Timeout.Infinite;
                    using (LFFormsEntities dbContext = new LFFormsEntities())
                    using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                    {
                        try
                        {
                            cf_settings settingsConfig = cf_settings.GetSettingsConfig(routingContext);
                            // Comparing the raw string avoids decrypting and rebuilding the
                            // settings on every pass; a null result keeps whatever settings are
                            // already loaded.
                            if (settingsConfig != null && !SettingsValue.Equals(settingsConfig.setting))
                            {
                                approvalParamLock.EnterWriteLock();
                                try
                                {
                                    SettingsValue = settingsConfig.setting;
                                    // The password and client secret are decrypted here, so
                                    // approvalParam holds the values passed straight to login.
                                    EmailParam emailParam = EmailParam.Deserialize(settingsConfig.setting);
                                    approvalParam = new EmailApprovalParam
                                    {
                                        ApprovalSMTPServer = emailParam.ApprovalSMTPServer,
                                        ApprovalEmailPort = emailParam.ApprovalEmailPort,
                                        ApprovalEmailNotification = emailParam.EmailSender,
                                        ApprovalEmailUserName = emailParam.ApprovalEmailUserName,
                                        ApprovalDomainUsername = emailParam.ApprovalDomainUsername,
                                        ApprovalEmailPassword = LFEncryptionProvider.Decrypt(emailParam.ApprovalEmailPassword),
                                        ApprovalEmailInbox = emailParam.ApprovalEmailInbox,
                                        ApprovalEmailInterval = emailParam.ApprovalEmailInterval,
                                        ApprovalEmailUseSSL = emailParam.ApprovalEmailUseSSL,
                                        ApprovalEmailUsedAsSharedMail = emailParam.ApprovalEmailUsedAsSharedMail,
                                        ApprovalAuthMode = emailParam.ApprovalAuthMode,
                                        ApprovalClientId = emailParam.ApprovalClientId,
                                        ApprovalClientSecret = LFEncryptionProvider.Decrypt(emailParam.ApprovalClientSecret),
                                        ApprovalTenantId = emailParam.ApprovalTenantId,
                                        ApprovalTokenCache = emailParam.ApprovalTokenCache,
                                    };
                                }
                                finally
                                {
                                    approvalParamLock.ExitWriteLock();
                                }
                            }

                            // The interval is in minutes; for example 5 gives 5 × 60 × 1000 =
                            // 300,000 ms between mailbox checks.
                            if (approvalParam != null && approvalParam.ApprovalEmailInterval > 0)
                            {
                                bufferTimeout = approvalParam.ApprovalEmailInterval * 60 * 1000;
                            }
                        }
                        catch (Exception dbException)
                        {
                            // A database outage retries after 10,000 ms and clears SettingsValue,
                            // so the settings are parsed again once the database answers. Other
                            // errors are logged and leave the timeout as it was, which is infinite
                            // unless the interval had already been computed.
                            if (dbException.InnerException is SqlException)
                            {
                                bufferTimeout = 10000;
                                SettingsValue = string.Empty;
                            }
                            else
                            {
                                FormsLoggingService.Current.HandleError(routingContext, dbException);
                            }

                            // In both cases the settings are cleared, so EmailApprovalEnabled
                            // reports false and no mailbox check runs until a later pass loads
                            // them again.
                            approvalParamLock.EnterWriteLock();
                            try
                            {
                                approvalParam = null;
                            }
                            finally
                            {
                                approvalParamLock.ExitWriteLock();
                            }
                        }
                    }

                    // True means pollingEvent was set and false means the interval ran out; only a
                    // timeout leads to a mailbox check.
                    bool waitEvent = pollingEvent.WaitOne(bufferTimeout);
                    using (LFFormsEntities dbContext = new LFFormsEntities())
                    using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                    {
                        // The mailbox is read only if valid settings are present at this moment.
                        if (!waitEvent && routingContext != null && approvalParam != null && approvalParam.IsValid)
                        {
                            using (Imap imap = new Imap())
                            {
                                // Validate ssl cert any way, in case of missing the certificate during the emailApprovalTest phase
                                if (approvalParam.ApprovalEmailUseSSL)
                                {
                                    // The handler runs only on SSL connections and decides
                                    // acceptance through ValidateSSL.
                                    imap.ServerCertificateValidate += ValidateSSL;
                                }
                                try
                                {
                                    // Sets which TLS protocol flags the handshake may use.
                                    imap.SSLConfiguration.EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Default;
                                    // ClientAuth uses the configured server, port and SSL flag
                                    // with password login; every other mode goes through the
                                    // Microsoft 365 path, whose ConnectSSL call gets only the
                                    // host, not the configured port.
                                    if (approvalParam.ApprovalAuthMode == (int)EmailAuthMode.ClientAuth)
                                    {
                                        imap.Connect(approvalParam.ApprovalSMTPServer, approvalParam.ApprovalEmailPort, approvalParam.ApprovalEmailUseSSL);
                                        // A shared mailbox logs in with PLAIN, passing the mailbox
                                        // name and the domain user name; otherwise the domain user
                                        // name is used when set, else the mailbox name, and the
                                        // library chooses the login method.
                                        if (approvalParam.ApprovalEmailUsedAsSharedMail)
                                        {
                                            imap.LoginPLAIN(approvalParam.ApprovalEmailUserName, approvalParam.ApprovalDomainUsername, approvalParam.ApprovalEmailPassword);
                                        }
                                        else
                                        {
                                            imap.UseBestLogin(!string.IsNullOrEmpty(approvalParam.ApprovalDomainUsername) ? approvalParam.ApprovalDomainUsername : approvalParam.ApprovalEmailUserName,
                                                              approvalParam.ApprovalEmailPassword);
                                        }
                                    }
                                    else
                                    {
                                        // Microsoft 365
                                        imap.ConnectSSL(approvalParam.ApprovalSMTPServer);
                                        // Client id, secret, tenant and token cache come from the
                                        // settings; the second item of the token result is passed
                                        // as the OAuth2 token at login.
                                        OAuth2Client oauth2Client = new OAuth2Client(approvalParam.ApprovalClientId, approvalParam.ApprovalClientSecret, approvalParam.ApprovalTenantId, null, approvalParam.ApprovalTokenCache);
                                        Tuple<string, string> accessTokenRetResult = CommonUtility.UnwrapAggregateException(
                                          () => oauth2Client.AcquireAccessToken(OAuth2Client.GetOAuth2ExchangeScopes(routingContext)));
                                        imap.LoginOAUTH2(approvalParam.ApprovalEmailUserName, accessTokenRetResult.Item2);
                                    }
                                }
                                catch (ServerException imapServerException)
                                {
                                    // A server refusal is rethrown as a forms error naming the
                                    // server and port; the outer catch logs it and the pass ends.
                                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(imapServerException, FormsErrorCode.EMAIL_SERVER_CAN_NOT_CONNECT_WITH_PORT,
                                        approvalParam.ApprovalSMTPServer, approvalParam.ApprovalEmailPort);
                                }
                                // Unseen messages are looked for in the INBOX, while the
                                // referenced notifications are searched in the configured folder,
                                // so the code switches folders for each reply.
                                imap.SelectInbox();
                                List<long> unseen = imap.Search(Flag.Unseen);
                                foreach (long uidItem in unseen)
                                {
                                    byte[] messageItem = imap.GetMessageByUID(uidItem);
                                    IMail emailItem = new MailBuilder()
                                      .CreateFromEml(messageItem);
                                    // A message without a References header cannot be tied to a
                                    // notification, so it is skipped and adds nothing to the
                                    // queue.
                                    if (emailItem.References == null || emailItem.References.Count == 0)
                                    {
                                        continue;
                                    }

                                    // Only the first reference is looked up; in a standard
                                    // References header that is the oldest message in the thread.
                                    string referenceTarget = emailItem.References[0];
                                    imap.Select(approvalParam.ApprovalEmailInbox);
                                    List<long> uids = imap.Search(Expression.MessageId(referenceTarget));
                                    List<IMail> referencedMails = new List<IMail>();
                                    // When no message with that Message-ID exists in the folder,
                                    // the reply adds no items.
                                    if (uids != null && uids.Count != 0)
                                    {
                                        foreach (long uidN in uids)
                                        {
                                            byte[] messageN = imap.GetMessageByUID(uidN);
                                            IMail emailN = new MailBuilder()
                                              .CreateFromEml(messageN);
                                            // Only messages that carry an X-LFFORMS header,
                                            // whatever its case, count as notifications; the
                                            // header value becomes the resume id further down.
                                            if (emailN.Headers.AllKeys != null)
                                            {
                                                if (emailN.Headers.AllKeys.Contains("X-LFFORMS", StringComparer.OrdinalIgnoreCase))
                                                {
                                                    referencedMails.Add(emailN);
                                                }
                                            }
                                        }

                                        // The first From address of each notification; a body line
                                        // that contains any of them marks where the quoted thread
                                        // begins.
                                        string[] senders = referencedMails.Select(item => item.From[0].Address).ToArray();
                                        // The reply's Sender address is recorded as the submitter
                                        // and receives the error reply if processing fails.
                                        string submitterEmail = emailItem.Sender.Address;
                                        string action = null;
                                        string comment = null;
                                        // Splits the plain-text body on the platform newline and
                                        // trims each line before scanning it for the action and
                                        // the comment.
                                        foreach (string line in emailItem.GetBodyAsText().Split(new string[] { Environment.NewLine }, StringSplitOptions.None).Select(b => b.Trim()))
                                        {
                                            // After the action is found, each line either stops
                                            // the scan (it contains a sender address), is skipped
                                            // as a separator, or is taken as the comment. Example
                                            // body "Approve", "", "Looks good", "-----": action
                                            // "Approve", then comment "Looks good".
                                            if (!string.IsNullOrEmpty(action))
                                            {
                                                if (senders.Any(item => line.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0))
                                                {
                                                    // Exit when the sender information is encountered in the body, so only the first text lines are used
                                                    break;
                                                }
                                                else if (ReplyChainSplitterRegex.IsMatch(line))
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    // Making the comment to have max 2000 chars into the single approval comment item
                                                    comment = line.Substring(0, Math.Min(line.Length, 2000));

                                                    // An empty line sets an empty comment and the scan
                                                    // goes on, so the first non-empty line after the
                                                    // action becomes the comment, cut to 2000
                                                    // characters.
                                                    if (!string.IsNullOrEmpty(comment))
                                                    {
                                                        break;
                                                    }
                                                }
                                            }

                                            // The first non-empty line that is not a lone
                                            // non-breaking space becomes the action; because this
                                            // check comes after the comment branch, the action
                                            // line is never also taken as the comment.
                                            if (string.IsNullOrEmpty(action) && !string.IsNullOrEmpty(line) && line != NonBreakingSpace)
                                            {
                                                // Get first valid line of the email body.
                                                // the NonBreakingSpace is comparing to the normal space,  so have to replace the NonBreakingSpace to other alternative.
                                                action = line.Replace(NonBreakingSpace, " ");
                                            }

                                        }

                                        // One item per matching notification, all with the same
                                        // action, comment and submitter but each with the resume
                                        // id from its own header; action stays null when no usable
                                        // line was found.
                                        foreach (IMail itemApproval in referencedMails)
                                        {
                                            string resumeId = itemApproval.Headers["X-LFFORMS"];
                                            EmailApprovalItem emailApprovalItem = new EmailApprovalItem
                                            {
                                                ResumeId = resumeId,
                                                Action = action,
                                                Comment = comment,
                                                SubmitterEmail = submitterEmail
                                            };
                                            approvalItems.Add(emailApprovalItem);
                                        }
                                    }

                                    // Naming for inbox folder varies for languages, use ImapSelectInbox instead
                                    if (imap.CurrentFolder.Name != "Inbox")
                                    {
                                        // UIDs are only meaningful within the folder they came
                                        // from, so returning to the INBOX keeps the remaining UIDs
                                        // from the first search valid.
                                        imap.SelectInbox();
                                    }
                                }

                                // Errors while closing the session are ignored; the items from
                                // this pass are already queued.
                                CommonUtility.IgnoreExceptions(
                               () =>
                               {
                                   imap.Close(true);
                               });
                            }
                        }
                    }
                }
                catch (Exception pollingEmailException)
                {
                    // Logged with a fresh context because the ones used during the pass are
                    // already disposed; the loop then checks pollingStart again.
                    using (LFFormsEntities dbContext = new LFFormsEntities())
                    using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                    {
                        FormsLoggingService.Current.HandleError(routingContext, pollingEmailException);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the certificate only when every reported policy error is in
        /// SSLValidateIgnoredErrors. Example: a name mismatch with the ignore set at None leaves a
        /// non-zero mask, so IsValid is false; no errors give 0 and true.
        /// </summary>
        private void ValidateSSL(object sender, ServerCertificateValidateEventArgs e)
        {
            if ((e.SslPolicyErrors & ~SSLValidateIgnoredErrors) == 0)
            {
                e.IsValid = true;
            }
            else
            {
                e.IsValid = false;
            }
        }

        /// <summary>
        /// The flag and the event are set before the thread starts, so the controller's first
        /// WaitOne returns at once and runs the start branch. If creating or starting the thread
        /// fails, the error is logged and approvalThread is left null.
        /// </summary>
        public void ServiceStart(object[] args)
        {
            try
            {
                approvalStart = true;
                approvalEvent.Set();
                approvalThread = new Thread(ApprovalEmail)
                {
                    IsBackground = true,
                    Name = "EmailApprovalServiceStart"
                };
                approvalThread.Start(this);
                FormsLoggingService.Current.LogInfo("Email approval thread started successfully.", "Routing engine onStart evt");
            }
            catch (Exception ex)
            {
                using (LFFormsEntities dbContext = new LFFormsEntities())
                using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                    approvalThread = null;
                }
            }
        }

        /// <summary>
        /// Clears the flag and wakes the controller, then waits with no time limit until the
        /// controller finishes the stop branch, which itself waits up to 3 seconds for each worker.
        /// </summary>
        public void ServiceStop()
        {
            try
            {
                approvalStart = false;
                approvalEvent.Set();
                // Null when the service was never started or its start failed, so there is nothing
                // to join.
                if (approvalThread != null)
                {
                    approvalThread.Join();
                }
            }
            catch (Exception ex)
            {
                using (LFFormsEntities dbContext = new LFFormsEntities())
                using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
            finally
            {
                approvalThread = null;
            }
        }

        /// <summary>
        /// Wakes the polling thread early: the current wait ends without a mailbox check, and the
        /// next pass rereads the settings before waiting again. If the thread is not waiting, the
        /// signal stays set and ends its next wait at once.
        /// </summary>
        public void SetEmailApproval()
        {
            pollingEvent.Set();
        }

        /// <summary>
        /// Checks a candidate configuration straight from the given EmailParam, leaving
        /// approvalParam untouched: connect, log in with the same rules as polling, and select the
        /// configured folder. A connection failure becomes a forms error with "server:port"; login
        /// and folder errors propagate as ServerException.
        /// </summary>
        private void CheckCustomIMAPServer(EmailParam emailParam)
        {
            using (Imap imap = new Imap())
            {
                // Validate ssl cert any way, in case of missing the certificate during the emailApprovalTest phase
                if (emailParam.ApprovalEmailUseSSL)
                {
                    imap.ServerCertificateValidate += ValidateSSL;
                }

                try
                {
                    imap.SSLConfiguration.EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Default;
                    imap.Connect(emailParam.ApprovalSMTPServer, emailParam.ApprovalEmailPort, emailParam.ApprovalEmailUseSSL);
                }
                catch (ServerException imapServerException)
                {
                    // Cannot connect to ApprovalSMTPServer
                    string connectString = string.Format("{0}:{1}", emailParam.ApprovalSMTPServer, emailParam.ApprovalEmailPort);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(imapServerException, FormsErrorCode.EMAIL_SERVER_CAN_NOT_CONNECT, connectString);
                }

                try
                {
                    if (emailParam.ApprovalEmailUsedAsSharedMail)
                    {
                        imap.LoginPLAIN(emailParam.ApprovalEmailUserName, emailParam.ApprovalDomainUsername, emailParam.ApprovalEmailPassword);
                    }
                    else
                    {
                        imap.UseBestLogin(!string.IsNullOrEmpty(emailParam.ApprovalDomainUsername) ? emailParam.ApprovalDomainUsername : emailParam.ApprovalEmailUserName,
                                          emailParam.ApprovalEmailPassword);
                    }

                    imap.Select(emailParam.ApprovalEmailInbox);
                }
                catch (ServerException)
                {
                    throw;
                }

                CommonUtility.IgnoreExceptions(() => imap.Close(true));
            }
        }

        /// <summary>
        /// The same check for Microsoft 365: SSL connect to the host, an OAuth2 token built from
        /// the given parameters with scopes read through a new database context, OAuth2 login, and
        /// folder select.
        /// </summary>
        private void CheckMs365IMAPServer(EmailParam emailParam)
        {
            using (Imap imap = new Imap())
            {
                try
                {
                    imap.ConnectSSL(emailParam.ApprovalSMTPServer);
                }
                catch (ServerException imapServerException)
                {
                    // Cannot connect to ApprovalSMTPServer
                    string connectString = string.Format("{0}:{1}", emailParam.ApprovalSMTPServer, emailParam.ApprovalEmailPort);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(imapServerException, FormsErrorCode.EMAIL_SERVER_CAN_NOT_CONNECT, connectString);
                }

                try
                {
                    using (LFFormsEntities dbContext = new LFFormsEntities())
                    using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(dbContext))
                    {
                        OAuth2Client oauth2Client = new OAuth2Client(emailParam);
                        Tuple<string, string> retAccessTokenState = CommonUtility.UnwrapAggregateException(
                            () => oauth2Client.AcquireAccessToken(OAuth2Client.GetOAuth2ExchangeScopes(routingContext)));
                        imap.LoginOAUTH2(emailParam.ApprovalEmailUserName, retAccessTokenState.Item2);
                        imap.Select(emailParam.ApprovalEmailInbox);
                    }
                }
                catch (ServerException)
                {
                    throw;
                }

                CommonUtility.IgnoreExceptions(() => imap.Close(true));
            }
        }

        /// <summary>
        /// Only MS365Auth takes the OAuth2 check; every other mode value, ClientAuth included, gets
        /// the custom server check.
        /// </summary>
        public void TestEmailApproval(EmailParam emailParam)
        {
            if (emailParam.ApprovalAuthMode == (int)EmailAuthMode.MS365Auth)
            {
                CheckMs365IMAPServer(emailParam);
            }
            else
            {
                CheckCustomIMAPServer(emailParam);
            }
        }

        /// <summary>
        /// In-memory copy of the mailbox settings with secrets decrypted; instances are built only
        /// in PollingEmailInternal.
        /// </summary>
        private class EmailApprovalParam
        {
            /// <summary>
            /// Host passed to every IMAP connect call for the approval mailbox.
            /// </summary>
            public string ApprovalSMTPServer { get; set; }
            public int ApprovalEmailPort { get; set; }
            public string ApprovalEmailNotification { get; set; }
            public string ApprovalEmailUserName { get; set; }
            public string ApprovalDomainUsername { get; set; }
            public string ApprovalEmailPassword { get; set; }
            public string ApprovalEmailInbox { get; set; }
            /// <summary>
            /// Minutes between mailbox checks; polling converts it to milliseconds.
            /// </summary>
            public int ApprovalEmailInterval { get; set; }
            public bool ApprovalEmailUseSSL { get; set; }
            public bool ApprovalEmailUsedAsSharedMail { get; set; }
            /// <summary>
            /// Compared against the EmailAuthMode values; polling treats only ClientAuth as
            /// password login.
            /// </summary>
            public int ApprovalAuthMode { get; set; }
            public string ApprovalClientId { get; set; }
            public string ApprovalClientSecret { get; set; }
            public string ApprovalTenantId { get; set; }
            public string ApprovalTokenCache { get; set; }
            /// <summary>
            /// Gate for polling and for EmailApprovalEnabled. It checks only the host, a positive
            /// port, the folder and a positive interval, not credentials, so settings that pass can
            /// still fail at login; an interval of 0 fails it.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    return !string.IsNullOrEmpty(ApprovalSMTPServer) && ApprovalEmailPort > 0 && !string.IsNullOrEmpty(ApprovalEmailInbox) && ApprovalEmailInterval > 0;
                }
            }
        }

    }
}
