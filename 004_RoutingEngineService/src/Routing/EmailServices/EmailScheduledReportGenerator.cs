/*
 * Runs the scheduled report email pipeline as a producer and consumer: callers enqueue tasks with
 * QueueScheduledEmailsToBeGenerated, and one consumer thread started by
 * StartEmailScheduledReportGenerator launches a background STA thread for each task. A shared
 * counter and an AutoResetEvent cap how many of these workers run at once. Each worker builds date
 * and time tokens in the task's time zone, optionally exports the report and emails each receiver,
 * and optionally exports in the save format and stores the file through SaveToObnevioService. It
 * then deletes the temporary export file. ExportReport rewrites the task's exportParameters in
 * place, including Download, which the later steps read to find the file, so the export must run
 * before the steps that use it.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing.SaveToObnevio;
using QuaraZo.SharedServices.QueryServices;
using FormsModel.SharedContracts;
using FormsResource.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebCommonCtrls;

namespace QuaraZo.Routing
{
    public class EmailScheduledReportGenerator
    {
        /// <summary>
        /// Shared queue between QueueScheduledEmailsToBeGenerated, which adds to it, and
        /// GenerateScheduledEmails, which consumes it. Once CompleteAdding is called, the consuming
        /// loop ends after the items still queued have been taken.
        /// </summary>
        private static BlockingCollection<ScheduledEmailTaskParameters> EmailScheduledReports = new BlockingCollection<ScheduledEmailTaskParameters>();
        private const int MAX_THREAD_NUMBER = 10;
        /// <summary>
        /// Number of workers currently running SendMails. It is incremented before a worker starts
        /// and decremented in SendMails' finally block.
        /// </summary>
        private static int ThreadNunmber = 0;
        /// <summary>
        /// Saved file names: the first placeholder is a resource string and the second is the
        /// report title.
        /// </summary>
        private static string AttachmentFileNameFormat = "{0}_{1}";
        private static IFileNameHelper fileNameHelper = new FileNameHelper();
        protected static IFileSystem fileWrapper = new System.IO.Abstractions.FileSystem();
        /// <summary>
        /// Each finishing worker sets this event so the consumer can start another thread once the
        /// count has dropped below MAX_THREAD_NUMBER.
        /// </summary>
        private static AutoResetEvent WaitingEvent = new AutoResetEvent(false);

        /// <summary>
        /// IsBackground is not set on the consumer thread, so as a foreground thread it keeps the
        /// process alive while it waits on the queue.
        /// </summary>
        public static void StartEmailScheduledReportGenerator()
        {
            Thread emailRoutingThread = new Thread(GenerateScheduledEmails);
            emailRoutingThread.Name = "EmailScheduledReports";
            emailRoutingThread.Start();
            FormsLoggingService.Current.LogInfo("Email scheduled reports generator thread started successfully.", "Routing engine onStart evt", Array.Empty<object>());
        }

        /// <summary>
        /// Items already queued are still dispatched after this call. Any later
        /// QueueScheduledEmailsToBeGenerated call throws InvalidOperationException from
        /// BlockingCollection.Add.
        /// </summary>
        public static void StopEmailScheduledReportGenerator()
        {
            EmailScheduledReports.CompleteAdding();
            FormsLoggingService.Current.LogInfo("Email scheduled reports generator thread stopped successfully.", "Routing engine onStop evt", Array.Empty<object>());
        }

        /// <summary>
        /// GetConsumingEnumerable blocks until an item arrives and finishes only after
        /// CompleteAdding has been called and the queue is empty.
        /// </summary>
        public static void GenerateScheduledEmails()
        {
           WCFServiceRegistry.EmailScheduledReports= WCFServiceStatus.Running;
            foreach (ScheduledEmailTaskParameters scheduledEmailTask in EmailScheduledReports.GetConsumingEnumerable())
            {
                try
                {
                    // When 10 workers are running, this waits for one to finish. An AutoResetEvent
                    // releases one WaitOne per Set, and a Set made while no thread is waiting
                    // stays signalled for the next WaitOne.
                    if (ThreadNunmber == MAX_THREAD_NUMBER)
                    {
                        WaitingEvent.WaitOne();
                    }

                    Interlocked.Increment(ref ThreadNunmber);

                    // The lambda captures the foreach variable, which C# creates fresh for each
                    // iteration, so each thread sends its own task.
                    var myNewThread = new Thread(() =>
                    {
                        SendMails(EmailDeliverFactory.Current, scheduledEmailTask);
                    })
                    {
                        // Background workers do not keep the process alive when it shuts down.
                        IsBackground = true
                    };
                    myNewThread.SetApartmentState(ApartmentState.STA);
                    myNewThread.Start();
                }
                catch (Exception ex)
                {
                    // Errors while dispatching are logged through a fresh entity context, and the
                    // loop then continues with the next queued task.
                    using (LFFormsEntities lFFormsEntities = new LFFormsEntities())
                    {
                        using (IRoutingHttpContext routingContext = new RoutingEngineAppContext(lFFormsEntities))
                        {
                            FormsLoggingService.Current.HandleError(routingContext, ex, Array.Empty<object>());
                        }
                    }
                }
            }
        }

        public static void QueueScheduledEmailsToBeGenerated(ScheduledEmailTaskParameters scheduledEmailTaskParameters)
        {
            EmailScheduledReports.Add(scheduledEmailTaskParameters);
        }

        /// <summary>
        /// Runs one task from start to finish inside its own entity context. It handles the email
        /// first and the save second, then removes the temp file.
        /// </summary>
        private static void SendMails(IEmailDeliverFactory emailDeliverFactory, ScheduledEmailTaskParameters scheduledEmailTaskParameters)
        {
            try
            {
                using (LFFormsEntities lFFormsEntities = new LFFormsEntities())
                {
                    using (IRoutingHttpContext routingContext = new RoutingEngineAppContext(lFFormsEntities))
                    {
                        // Tokens replaced in the email body and subject. Each value is the current
                        // UTC time converted to the task's time zone, then formatted with the
                        // configured date, date-time or time pattern for the current culture. Each
                        // entry reads DateTime.UtcNow separately.
                        Dictionary<string, string> TimeTokenValue = new Dictionary<string, string>
                        {
                            {
                                "{/_current_date}",
                                TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC",scheduledEmailTaskParameters.exportParameters.TimeZone).ToString(Localization.RetrieveDateFormat(Localization.GetCurrentCulturalInfo(), ConfigurationManager.AppSettings))
                            },
                            {
                                "{/_current_datetime}",
                                TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC",scheduledEmailTaskParameters.exportParameters.TimeZone).ToString(Localization.RetrieveDateTimeFormat(Localization.GetCurrentCulturalInfo(), ConfigurationManager.AppSettings))
                            },
                            {
                                "{/_current_time}",
                                TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC",scheduledEmailTaskParameters.exportParameters.TimeZone).ToString(Localization.RetrieveTimeFormat(Localization.GetCurrentCulturalInfo(), ConfigurationManager.AppSettings))
                            }
                        };
                        // FormsHost is set here because HandleEmail later builds the report and
                        // download link URLs from it.
                        scheduledEmailTaskParameters.exportParameters.FormsHost = routingContext.OptionRepository.GetFormsOptions(OptionKeys.WorkspaceHostingServer);
                        // Folder under ProgramData where this code looks for the exported file
                        // named by exportParameters.Download.
                        string tempFolderPath = Environment.GetEnvironmentVariable("ProgramData") + "\\Obnevio Forms\\TempFile\\";
                        if (scheduledEmailTaskParameters.SendEmail)
                        {
                            TryHandleEmail(routingContext, emailDeliverFactory, scheduledEmailTaskParameters, TimeTokenValue, tempFolderPath);
                        }
                        // This step runs after the email step so that ExportIfNecessary can reuse
                        // the email's export when the file types match.
                        if (scheduledEmailTaskParameters.SaveToObnevio)
                        {
                            ExportIfNecessary(routingContext, scheduledEmailTaskParameters, tempFolderPath);
                            SaveToLF(routingContext, scheduledEmailTaskParameters, tempFolderPath);
                        }
                        // Deletes the file named by Download after both steps, whichever export
                        // produced it last.
                        IOUtil.Current.SafeDeleteFile(tempFolderPath + scheduledEmailTaskParameters.exportParameters.Download);
                    }
                }
            }
            catch (Exception ex)
            {
                using (LFFormsEntities lFFormsEntities = new LFFormsEntities())
                {
                    using (IRoutingHttpContext routingContext = new RoutingEngineAppContext(lFFormsEntities))
                    {
                        FormsLoggingService.Current.HandleError(routingContext, ex, Array.Empty<object>());
                    }
                }
            }
            finally
            {
                // Runs on both success and failure, so the counter always drops and a consumer
                // blocked in WaitOne is released.
                Interlocked.Decrement(ref ThreadNunmber);
                WaitingEvent.Set();
            }
        }

        /// <summary>
        /// Exports in the email's FileType only when DownloadOnly or DownloadAndShowLink is
        /// selected. It returns ExportReport's user-facing error message, or null; null is also
        /// returned when no export is needed, as with ShowLink alone.
        /// </summary>
        private static string ExportForEmail(IEntityContext routingContext, ScheduledEmailTaskParameters scheduledEmailTaskParameters)
        {
            if (
                scheduledEmailTaskParameters.emailParameters.ReportOption.Any((ReportEmailParameters.ReportOptions o) => o.Equals(ReportEmailParameters.ReportOptions.DownloadOnly))
                || scheduledEmailTaskParameters.emailParameters.ReportOption.Any((ReportEmailParameters.ReportOptions o) => o.Equals(ReportEmailParameters.ReportOptions.DownloadAndShowLink)))
            {
                return ExportReport(routingContext, scheduledEmailTaskParameters, scheduledEmailTaskParameters.emailParameters.FileType);
            }
            return null;
        }

        /// <summary>
        /// Exports again in the save format unless an earlier export exists (Download is not null)
        /// and its file type, lowercased, equals SaveFormat lowercased. For example, if the email
        /// produced one type and SaveFormat names another, the earlier file is deleted and a new
        /// export replaces Download.
        /// </summary>
        private static void ExportIfNecessary(IEntityContext routingContext, ScheduledEmailTaskParameters scheduledEmailTaskParameters, string tempFolderPath)
        {
            string saveParameter = scheduledEmailTaskParameters.SaveToLFParameters.SaveFormat.ToLower();

            bool shouldSendEmail = scheduledEmailTaskParameters.exportParameters.Download != null;
            bool isSameFileName = scheduledEmailTaskParameters.exportParameters.FileType.ToString().ToLower() == saveParameter;
            if (!(shouldSendEmail && isSameFileName))
            {
                IOUtil.Current.SafeDeleteFile(tempFolderPath + scheduledEmailTaskParameters.exportParameters.Download);
                ExportFileType curSaveParameter = saveParameter.GetValueFromDescription<ExportFileType>(); 
                ExportReport(routingContext, scheduledEmailTaskParameters, curSaveParameter);
            }
        }

        /// <summary>
        /// Overwrites the shared exportParameters with fixed export settings: all data, ascending
        /// id sort, the worker thread's culture and a fixed service identity. It clears Download
        /// before calling the export service, so Download stays null if the call fails. Only the
        /// two max-work-item-count fault codes produce a returned message; every other failure
        /// returns null.
        /// </summary>
        private static string ExportReport(IEntityContext routingContext, ScheduledEmailTaskParameters scheduledEmailTaskParameters, ExportFileType fileType) 
        {
            string emailExportErrorMsg = null;
            FormExportServiceProxy formExportServiceProxy = new FormExportServiceProxy();
            ObnevioIdentity obnevioIdentity = new ObnevioIdentity("", "", "NO_SID_005", 0, -5);
            scheduledEmailTaskParameters.exportParameters.SendEmail = false;
            scheduledEmailTaskParameters.exportParameters.DataType = ExportDataType.AllData;
            scheduledEmailTaskParameters.exportParameters.FileType = fileType;
            scheduledEmailTaskParameters.exportParameters.ShowDataMarker = true;
            scheduledEmailTaskParameters.exportParameters.SortBy = "id_asc";
            scheduledEmailTaskParameters.exportParameters.SortType = "Int32";
            scheduledEmailTaskParameters.exportParameters.Culture = Thread.CurrentThread.CurrentCulture.Name;
            scheduledEmailTaskParameters.exportParameters.SID = obnevioIdentity.SID;
            scheduledEmailTaskParameters.exportParameters.TenantId = obnevioIdentity.TenantId;
            scheduledEmailTaskParameters.exportParameters.DateTimeFormat = Localization.RetrieveDateTimeFormat(Localization.GetCurrentCulturalInfo(), ConfigurationManager.AppSettings);
            scheduledEmailTaskParameters.exportParameters.DateFormat = Localization.RetrieveDateFormat(Localization.GetCurrentCulturalInfo(), ConfigurationManager.AppSettings);
            scheduledEmailTaskParameters.exportParameters.CurrentUser = obnevioIdentity;
            scheduledEmailTaskParameters.exportParameters.Download = null;
            try
            {
                scheduledEmailTaskParameters.exportParameters.Download = formExportServiceProxy.ExportProcessData(scheduledEmailTaskParameters.exportParameters).FileName;
            }
            catch (Exception ex)
            {
                if (ex is FaultException)
                {
                    // A fault message ending in a bracketed code such as "[LFF1234-Abc]" yields
                    // 1234 in group 1, which is then cast to FormsErrorCode.
                    Match errorCodeNumber = Regex.Match(ex.Message, "\\[LFF(\\d+)-[\\w]+\\]$");
                    if (errorCodeNumber.Success)
                    {
                        FormsErrorCode errorCode = (FormsErrorCode)Convert.ToInt32(errorCodeNumber.Groups[1].Value);
                        if (errorCode == FormsErrorCode.BIISBeyondMaxWorkItemCountForDownload || errorCode == FormsErrorCode.SRISBeyondMaxWorkItemCountForDownload)
                        {
                            emailExportErrorMsg = ex.Message;
                        }
                    }
                }
                // Every export failure is logged, including the two codes whose message is also
                // returned for the email body.
                FormsLoggingService.Current.HandleError(routingContext, ex, Array.Empty<object>());
            }
            return emailExportErrorMsg;
        }

        /// <summary>
        /// Stores the exported file under a generated document name. Failures are logged and not
        /// rethrown, so SendMails still goes on to delete the temp file.
        /// </summary>
        private static void SaveToLF(IEntityContext routingContext, ScheduledEmailTaskParameters scheduledEmailTaskParameters, string tempFolderPath)
        {
            try
            {
                scheduledEmailTaskParameters.SaveToLFParameters.DocumentName = ProcessFileName(scheduledEmailTaskParameters);
                var ser = new SaveToObnevioService();
                ser.SaveFileToObnevio(scheduledEmailTaskParameters.SaveToLFParameters, tempFolderPath + scheduledEmailTaskParameters.exportParameters.Download);
            }
            catch (Exception ex)
            {
                FormsLoggingService.Current.HandleError(routingContext, ex, Array.Empty<object>());
            }
        }

        /// <summary>
        /// Builds the resource string and the title, with "/" removed, joined by "_". The helper
        /// makes this a valid name with spaces replaced, then the lowercased FileType name is added
        /// as the extension and any remaining spaces become underscores. For example, a title of
        /// "Q1/Q2 Sales" enters the helper as "Q1Q2 Sales".
        /// </summary>
        private static string ProcessFileName(ScheduledEmailTaskParameters scheduledEmailTaskParameters)
        {
            string validFileName = fileNameHelper.MakeValidFileName(string.Format(AttachmentFileNameFormat, Resources.STR_SAVED_SNAPSHOT, scheduledEmailTaskParameters.exportParameters.Title.Replace("/", "")), replaceSpace: true);
            
            string fileName = validFileName + "." + scheduledEmailTaskParameters.exportParameters.FileType.ToString().ToLower();
            fileName = fileName.Replace(" ", "_");
            return fileName;
        }

        /// <summary>
        /// Only LFFormsException is caught here. Other exceptions reach SendMails' handler, which
        /// logs them, and the save and delete steps in that try block are then not run.
        /// </summary>
        private static void TryHandleEmail(IEntityContext routingContext, IEmailDeliverFactory emailDeliverFactory, ScheduledEmailTaskParameters scheduledEmailTaskParameters,
            Dictionary<String, String> TimeTokenValue, string tempFolderPath)
        {
            try
            {
                var errorMsg = ExportForEmail(routingContext, scheduledEmailTaskParameters);
                HandleEmail(routingContext, emailDeliverFactory, scheduledEmailTaskParameters, TimeTokenValue, tempFolderPath, errorMsg);
            }
            catch (LFFormsException ex)
            {
                FormsLoggingService.Current.HandleError(routingContext, ex, Array.Empty<object>());
            }
        }
        /// <summary>
        /// Reuses one EmailMessage for every receiver, changing its recipients, content and title
        /// on each pass. Each receiver's message is sent from the finally block, so a receiver is
        /// still mailed when building its links or attachment throws. downloadFileCtn gives each
        /// DownloadAndShowLink receiver its own copy of the export.
        /// </summary>
        protected static void HandleEmail(IEntityContext routingContext, IEmailDeliverFactory emailDeliverFactory, ScheduledEmailTaskParameters scheduledEmailTaskParameters,
            Dictionary<String, String> TimeTokenValue, string tempFolderPath, string errorMsg)
        {
            int downloadFileCtn = 0;
            EmailMessage emailMessage = EmailParam.GetEmailMessage(cf_settings.GetSettingsConfig(routingContext).setting);
            foreach (AuthorizedViewer receiver in scheduledEmailTaskParameters.emailParameters.Receivers)
            {
                string emailHandleMessage = "";
                // For "u" receivers the address is looked up by SID, and an empty result gives an
                // empty recipient list. For "e" receivers the stored Email is used directly.
                if (receiver.Type == "u")
                {
                    string emailBySID = cf_users.GetEmailBySID(routingContext, receiver.SID);
                    emailMessage.EmailRecipients = string.IsNullOrEmpty(emailBySID) ? new string[0] : new string[1] { emailBySID };
                }
                else if (receiver.Type == "e")
                {
                    emailMessage.EmailRecipients = new string[1] { receiver.Email };
                }
                try
                {
                    // The view link is added only when ShowLink is selected and the receiver is of
                    // type "u" and not a participant.
                    if (scheduledEmailTaskParameters.emailParameters.ReportOption.Any((ReportEmailParameters.ReportOptions o) => o.Equals(ReportEmailParameters.ReportOptions.ShowLink)) && receiver.Type == "u" && !receiver.IsParticipant)
                    {
                        StringBuilder endPointBuilder = new StringBuilder(string.Format("{0}/Home/Reports#/reports/snapshots/srinstance/", scheduledEmailTaskParameters.exportParameters.FormsHost)).Append(scheduledEmailTaskParameters.exportParameters.SrId.ToString() + "?srinstancesort=" + scheduledEmailTaskParameters.exportParameters.SortBy + "&srinstancesorttype=" + scheduledEmailTaskParameters.exportParameters.SortType);
                        emailHandleMessage += string.Format("<a href='{0}'>{1}</a>", endPointBuilder.ToString(), Resources.STR_VIEW_EXPORT_FILE) + Environment.NewLine;
                    }
                    // An attachment is added only when the export succeeded. The stream is opened
                    // through fileWrapper, the file system abstraction.
                    if (errorMsg == null && scheduledEmailTaskParameters.emailParameters.ReportOption.Any((ReportEmailParameters.ReportOptions o) => o.Equals(ReportEmailParameters.ReportOptions.DownloadOnly)))
                    {
                        string fileName = ProcessFileName(scheduledEmailTaskParameters);
                        emailMessage.Attachments = new List<AttachmentData>
                        {
                            new AttachmentData
                            {
                                Data = fileWrapper.File.OpenRead(tempFolderPath + scheduledEmailTaskParameters.exportParameters.Download),
                                Name = fileName
                            }
                        };
                    }
                    if (errorMsg == null && 
                        (scheduledEmailTaskParameters.emailParameters.ReportOption.Any((ReportEmailParameters.ReportOptions o) => o.Equals(ReportEmailParameters.ReportOptions.DownloadAndShowLink))))
                    {
                        // Copies the export to a name prefixed with the counter, overwriting any
                        // existing copy. For example, with Download "abc.pdf", the first receiver
                        // gets "0abc.pdf" and the next gets "1abc.pdf"; the link's download
                        // parameter names that copy.
                        fileWrapper.File.Copy(tempFolderPath + scheduledEmailTaskParameters.exportParameters.Download, tempFolderPath + downloadFileCtn + scheduledEmailTaskParameters.exportParameters.Download, true);
                        UriBuilder endPointBuilder = new UriBuilder($"{scheduledEmailTaskParameters.exportParameters.FormsHost}/Handlers/BPInstancesExport.ashx");
                        var parameters = System.Web.HttpUtility.ParseQueryString(string.Empty);
                        parameters.Add("download", downloadFileCtn + scheduledEmailTaskParameters.exportParameters.Download);
                        parameters.Add("fileType", scheduledEmailTaskParameters.exportParameters.FileType.ToString());
                        parameters.Add("srId", scheduledEmailTaskParameters.exportParameters.SrId.ToString());
                        parameters.Add("dataType", scheduledEmailTaskParameters.exportParameters.DataType.ToString());
                        parameters.Add("sortBy", scheduledEmailTaskParameters.exportParameters.SortBy);
                        parameters.Add("sortType", scheduledEmailTaskParameters.exportParameters.SortType);
                        if (scheduledEmailTaskParameters.exportParameters.Title != null)
                            parameters.Add("title", scheduledEmailTaskParameters.exportParameters.Title);
                        // The collection returned by ParseQueryString URL-encodes its values when
                        // converted with ToString.
                        endPointBuilder.Query = parameters.ToString();
                        emailHandleMessage += string.Format("<a href='{0}'>{1}</a>", endPointBuilder.ToString(), Resources.STR_DOWNLOAD_EXPORT_FILE) + Environment.NewLine;
                        downloadFileCtn++;
                    }
                    // When the export failed with one of the known codes, the fault message is
                    // appended in place of a download link.
                    if (errorMsg != null)
                    {
                        emailHandleMessage += errorMsg + Environment.NewLine;
                    }
                    // The replacement writes back into emailParameters, so the first receiver's
                    // pass replaces the tokens for all later receivers. Subject may be null, hence
                    // the ?. operator.
                    foreach (String tagName in TimeTokenValue.Keys)
                    {
                        scheduledEmailTaskParameters.emailParameters.Body = scheduledEmailTaskParameters.emailParameters.Body.Replace(tagName, TimeTokenValue[tagName]);
                        scheduledEmailTaskParameters.emailParameters.Subject = scheduledEmailTaskParameters.emailParameters.Subject ?.Replace(tagName, TimeTokenValue[tagName]);
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex, Array.Empty<object>());
                }
                finally
                {
                    // The content is the body plus this receiver's links or error text, and a null
                    // subject becomes an empty title.
                    emailMessage.EmailContent = scheduledEmailTaskParameters.emailParameters.Body + emailHandleMessage;
                    emailMessage.EmailTitle = scheduledEmailTaskParameters.emailParameters.Subject??"";
                    emailDeliverFactory.DeliverEmailAsync(routingContext, emailMessage);
                }
            }
        }
    }
}
