/*
 * Turns an authenticated export request into a file download or an emailed export. ProcessRequest
 * collects the export parameters from the query string, a form field or the request body and
 * deserializes them into the exportParameter field. HasAccess reads that same field, so it must be
 * set before the check runs. After the check, user and locale details are added and the parameters
 * go to FormExportServiceProxy. When no email is requested, WriteFileBackToResponse builds a
 * cleaned file name, streams the result and AuditExportEvent records the download; a failed access
 * check is audited with its error code before it is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using E_Forms.Infrastructure;
using FormsModel.SharedContracts;
using FormsResource.Properties;
using QuaraZo;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Forms.Auditing.Event;
using Forms.Auditing.Service;
using System.IdentityModel.Services;
using System.Configuration;
using WebCommonCtrls;

namespace E_Forms.Handlers
{
    /// <summary>
    /// IRequiresSessionState gives the handler access to Session, which ProcessRequest and
    /// WriteFileBackToResponse read for the user's time zone and date formats.
    /// </summary>
    public class BPInstancesExport : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Set in ProcessRequest from the requested file type, then reused when
        /// WriteFileBackToResponse sets the response content type.
        /// </summary>
        private string contentType = string.Empty;
        /// <summary>
        /// Set together with contentType and appended to the built file name.
        /// </summary>
        private string fileExtension = string.Empty;

        /// <summary>
        /// Both repositories are taken from FormsAppContext.Current when the handler instance is
        /// constructed.
        /// </summary>
        private IBusinessProcessRepository _BusinessRepo = FormsAppContext.Current.BusinessProcessRepository;
        private IStaticReportRepository _StaticReportRepo = FormsAppContext.Current.StaticReportRepository;

        /// <summary>
        /// Placeholders are report name, title, timestamp and an optional suffix, with the
        /// extension added afterwards; for example "Leave_Requests", "Q1", "T", "" and ".csv" give
        /// "Leave_Requests_Q1_T.csv".
        /// </summary>
        private static string FileNameFormat = "{0}_{1}_{2}{3}";
        /// <summary>
        /// Caps the report name and the title separately, so the full file name can be longer than
        /// this.
        /// </summary>
        private const int MAX_NAME_LENGTH = 100;
        /// <summary>
        /// Shared request state: ProcessRequest fills it, and HasAccess, AuditExportEvent and
        /// WriteFileBackToResponse read it.
        /// </summary>
        private ReportingExportParameters exportParameter;

        /// <summary>
        /// Returning false makes ASP.NET create a new handler per request, so the fields above are
        /// never shared between requests.
        /// </summary>
        public bool IsReusable => false;

        /// <summary>
        /// The finally block runs on every path, including the sign-in redirect and the error
        /// redirects, and either throws EmailInvalid or ends the response.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            var isValid = true;
            try
            {
                // Unauthenticated users are sent to sign in and nothing is exported; with
                // WS-Federation they go to the identity provider, otherwise to the local login
                // page.
                if (!context.User.Identity.IsAuthenticated)
                {
                    if (FederatedAuthentication.WSFederationAuthenticationModule != null)
                    {
                        var request = context.Request;
                        // Rebuilds the absolute URL of this request so that sign-in returns the
                        // user to the same export.
                        string redirectUrl = $"{request.Url.Scheme}://{request.Url.Authority}{request.Url.PathAndQuery}";
                        // A new GUID serves as the sign-in request id, and false asks for a
                        // non-persistent session cookie.
                        FederatedAuthentication.WSFederationAuthenticationModule.RedirectToIdentityProvider(Guid.NewGuid().ToString(), redirectUrl, false);
                    }
                    else
                    {
                        var urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);
                        // Uses the referrer's path and query when one is present, otherwise this
                        // request's, appended after "Home/Blank?" and then URL-encoded as
                        // returnUrl.
                        var targetPath = urlHelper.Content("~") + $"Home/Blank?" + (context.Request.UrlReferrer != null ? context.Request.UrlReferrer.PathAndQuery : context.Request.Url.PathAndQuery);
                        var returnUrl = HttpUtility.UrlEncode(targetPath);
                        context.Response.Redirect($"~/Account/LogIn?returnUrl={returnUrl}", false);
                    }

                    // isValid is still true here, so the finally block only ends the response.
                    return;
                }

                // The query string takes precedence over a posted form field of the same name.
                string jsonData = !string.IsNullOrEmpty(context.Request.QueryString["jsonData"]) ? context.Request.QueryString["jsonData"] : context.Request.Form["jsonData"];
                // The raw request body is read only when a dataSource query value is present and
                // no jsonData value was found.
                if (string.IsNullOrEmpty(jsonData) && !string.IsNullOrEmpty(context.Request.QueryString["dataSource"]))
                {
                    jsonData = new StreamReader(context.Request.InputStream).ReadToEnd();
                }

                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The fallback runs only for null; an empty body read above yields an empty string
                // and skips it. For example, ?DataType=BPInstance&BpId=5 becomes
                // {"DataType":"BPInstance","BpId":"5"}, with Json.NET converting the string values
                // to the property types.
                if (jsonData == null)
                {
                    var para = new Dictionary<string, string>();
                    foreach (var infoStr in context.Request.QueryString.Keys)
                    {
                        // NameValueCollection joins repeated keys into one comma-separated value,
                        // so each key reaches Add once.
                        para.Add((string)infoStr, context.Request.QueryString[(string)infoStr]);
                    }

                    jsonData = serializer.Serialize(para);
                }

                // Strips every forward slash from the whole JSON text, so a title "A/B" arrives as
                // "AB".
                jsonData = jsonData.Replace("/", "");

                // StringEnumConverter lets enum properties such as FileType arrive by name, e.g.
                // "Csv".
                exportParameter = JsonConvert.DeserializeObject<ReportingExportParameters>(jsonData, new StringEnumConverter());
                // The access check comes before any export work; its NotAuthorized exception is
                // caught below and turned into an error-page redirect.
                if (!HasAccess(exportParameter.DataType, exportParameter.ExportMode))
                {
                    AuditExportEvent(exportParameter, FormsErrorCode.NotAuthorized);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NotAuthorized);
                }

                // The address is checked only when SendEmail is set; an invalid one skips the
                // export entirely and is reported from the finally block.
                if (exportParameter.SendEmail && !Regex.IsMatch(exportParameter.EmailTo, @"^\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$", RegexOptions.IgnoreCase))
                {
                    isValid = false;
                }
                else
                {
                    // An empty Download value means a new export, which needs host, identity, time
                    // zone and formats; otherwise these fields keep whatever the request carried.
                    if (string.IsNullOrEmpty(exportParameter.Download))
                    {
                        exportParameter.FormsHost = GetHostHelper.GetHost(FormsAppContext.Current, context.Request);
                        exportParameter.SID = ((ObnevioIdentity)context.User.Identity).SID;
                        exportParameter.TenantId = ((ObnevioIdentity)context.User.Identity).TenantId;
                        string userTimeZone = (string)context.Session["UserTimeZone"];

                        // FindSystemTimeZoneById throws for a null or unknown id, and any such
                        // failure falls back to the time zone stored in the user's profile.
                        try { TimeZoneInfo.FindSystemTimeZoneById(userTimeZone); }
                        catch { userTimeZone = cf_user_profile.TryGetTimeZoneBySID(FormsAppContext.Current, exportParameter.SID); }

                        string sessionDateTimeFormat = (string)context.Session["DefaultDateTimeFormat"];
                        if (string.IsNullOrEmpty(sessionDateTimeFormat))
                        {
                            exportParameter.DateTimeFormat = Localization.RetrieveDateTimeFormat(
                                Localization.GetCurrentCulturalInfo(),
                                ConfigurationManager.AppSettings);
                        }
                        else
                        {
                            // Maps the session pattern to .NET format letters, e.g. "MM/DD/YYYY
                            // h:mm a" becomes "MM/dd/yyyy h:mm tt"; every lowercase "a" is
                            // replaced.
                            exportParameter.DateTimeFormat = sessionDateTimeFormat.Replace('D', 'd').Replace('Y', 'y').Replace("a", "tt");
                        }

                        string sessionDateFormat = (string)context.Session["DefaultDateFormat"];
                        if (string.IsNullOrEmpty(sessionDateFormat))
                        {
                            exportParameter.DateFormat = Localization.RetrieveDateFormat(
                                Localization.GetCurrentCulturalInfo(),
                                ConfigurationManager.AppSettings);
                        }
                        else
                        {
                            exportParameter.DateFormat = sessionDateFormat.Replace('D', 'd').Replace('Y', 'y').Replace("a", "tt");
                        }
                        exportParameter.TimeZone = userTimeZone;
                    }

                    // Both values are stored in fields so WriteFileBackToResponse can use them
                    // after the export returns.
                    contentType = GetContentType(exportParameter.FileType);
                    fileExtension = GetFileExtension(exportParameter.FileType);
                    context.Response.ContentType = contentType;
                    context.Response.Charset = "utf-8";

                    // The export service receives the culture of the thread serving this request.
                    exportParameter.Culture = Thread.CurrentThread.CurrentCulture.Name;

                    var exportServiceProxy = new FormExportServiceProxy();
                    exportParameter.CurrentUser = (ObnevioIdentity)context.User.Identity;
                    // Attaches the user's group ids to the identity object before it is sent to
                    // the export service.
                    exportParameter.CurrentUser.GroupCachedIdList = LfFormsRoles.Current.GetAllGroupIds(FormsAppContext.Current).ToList();
                    // The export runs for both delivery modes; only the download path writes the
                    // file and records an audit event here.
                    var fileExportMessage = exportServiceProxy.ExportProcessData(exportParameter);
                    if (!exportParameter.SendEmail)
                    {
                        WriteFileBackToResponse(fileExportMessage, context, exportServiceProxy);
                        AuditExportEvent(exportParameter);
                    }
                }
            }
            catch (Exception ex)
            {
                // LFFormsException errors, including NotAuthorized, keep their own code in the
                // error URL; any other exception is wrapped and reported as ExportError.
                if (ex is LFFormsException)
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                    context.Response.Redirect($"~/Home/Error/LF{(int)(ex as LFFormsException).GetErrorCode()}", true);
                }
                else
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.ExportError, true));
                    context.Response.Redirect($"~/Home/Error/LF{(int)FormsErrorCode.ExportError}", true);
                }
            }
            finally
            {
                // Throwing from finally means the catch above does not handle EmailInvalid, and
                // Response.End is not reached on that path.
                if (!isValid)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.EmailInvalid);
                }

                // Ends the request for successful downloads, emailed exports and the sign-in
                // redirects.
                context.Response.End();
            }
        }

        /// <summary>
        /// Records at most one audit event, chosen by data type and export mode; a null errorCode
        /// records success. Combinations not listed below record nothing, and nothing is recorded
        /// while the audit logger is disabled.
        /// </summary>
        private void AuditExportEvent(ReportingExportParameters exportParameter, FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            if (exportParameter.DataType == ExportDataType.BPInstance)
            {
                if ((exportParameter.ExportMode == ExportModeType.Current) ||
                    (exportParameter.ExportMode == ExportModeType.Insights))
                {
                    // BpId takes precedence over SrId: a nonzero BpId is labelled "Process", and
                    // only a zero BpId with a nonzero SrId is labelled "Snapshot".
                    if (exportParameter.BpId != 0)
                    {
                        var process = _BusinessRepo.Find(exportParameter.BpId);
                        if (process != null)
                        {
                            if (exportParameter.ExportMode == ExportModeType.Current)
                            {
                                FormsAuditEventFactory.InstanceDownloadList(
                                    HttpContext.Current.Request.UserAgent,
                                    HttpContext.Current.User.Identity,
                                    process.bp_id,
                                    process.name,
                                    "Process").RecordSuccessOrFailure(errorCode);
                            }
                            else if (exportParameter.ExportMode == ExportModeType.Insights)
                            {
                                FormsAuditEventFactory.InsightsReportInstancesDownload(
                                    HttpContext.Current.Request.UserAgent,
                                    HttpContext.Current.User.Identity,
                                    process.bp_id,
                                    process.name).RecordSuccessOrFailure(errorCode);
                            }
                        }
                    }
                    else if (exportParameter.SrId != 0)
                    {
                        var staticReport = _StaticReportRepo.GetStaticReportInstance(exportParameter.SrId);
                        if (staticReport != null)
                        {
                            FormsAuditEventFactory.InstanceDownloadList(
                                HttpContext.Current.Request.UserAgent,
                                HttpContext.Current.User.Identity,
                                staticReport.sr_id,
                                staticReport.name,
                                "Snapshot").RecordSuccessOrFailure(errorCode);
                        }
                    }
                }
                else if (exportParameter.ExportMode == ExportModeType.Drill)
                {
                    // Drill exports are audited against the view profile, with parallel lists of
                    // the ids and names of its business processes.
                    var viewProfile = cf_view_profile_by_bp.GetViewProfile(FormsAppContext.Current, exportParameter.ViewId);
                    var businessProcessIds = viewProfile.cf_business_processes.Select(bp => bp.bp_id).ToList();
                    var businessProcessNames = viewProfile.cf_business_processes.Select(bp => bp.name).ToList();
                    FormsAuditEventFactory.CustomReportDrilldownDownload(
                        HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity,
                        exportParameter.ViewId,
                        viewProfile.view_name,
                        businessProcessIds,
                        businessProcessNames).RecordSuccessOrFailure(errorCode);
                }
                else if (exportParameter.ExportMode == ExportModeType.Standard)
                {
                    var viewProfile = cf_view_profile_by_bp.GetViewProfile(FormsAppContext.Current, exportParameter.ViewId);
                    var businessProcessIds = viewProfile.cf_business_processes.Select(bp => bp.bp_id).ToList();
                    var businessProcessNames = viewProfile.cf_business_processes.Select(bp => bp.name).ToList();
                    FormsAuditEventFactory.CustomReportDownload(
                        HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity,
                        exportParameter.ViewId,
                        viewProfile.view_name,
                        businessProcessIds,
                        businessProcessNames).RecordSuccessOrFailure(errorCode);
                }
            }
            else if (exportParameter.DataType == ExportDataType.TaskInstance)
            {
                // Task exports follow the same BpId-then-SrId order as instance exports but use
                // the task download events.
                if ((exportParameter.ExportMode == ExportModeType.Current) ||
                    (exportParameter.ExportMode == ExportModeType.Insights))
                {
                    if (exportParameter.BpId != 0)
                    {
                        var process = _BusinessRepo.Find(exportParameter.BpId);
                        if (process != null)
                        {
                            if (exportParameter.ExportMode == ExportModeType.Current)
                            {
                                FormsAuditEventFactory.TaskDownloadList(
                                    HttpContext.Current.Request.UserAgent,
                                    HttpContext.Current.User.Identity,
                                    process.bp_id,
                                    process.name,
                                    "Process").RecordSuccessOrFailure(errorCode);
                            }
                            else if (exportParameter.ExportMode == ExportModeType.Insights)
                            {
                                FormsAuditEventFactory.InsightsReportTasksDownload(
                                    HttpContext.Current.Request.UserAgent,
                                    HttpContext.Current.User.Identity,
                                    process.bp_id,
                                    process.name).RecordSuccessOrFailure(errorCode);
                            }
                        }
                    }
                    else if (exportParameter.SrId != 0)
                    {
                        var staticReport = _StaticReportRepo.GetStaticReportInstance(exportParameter.SrId);
                        if (staticReport != null)
                        {
                            FormsAuditEventFactory.TaskDownloadList(
                                HttpContext.Current.Request.UserAgent,
                                HttpContext.Current.User.Identity,
                                staticReport.sr_id,
                                staticReport.name,
                                "Snapshot").RecordSuccessOrFailure(errorCode);
                        }
                    }
                }
                else if (exportParameter.ExportMode == ExportModeType.Standard)
                {
                    // Standard task exports record the custom report drilldown event using the
                    // view profile's process ids and names.
                    var viewProfile = cf_view_profile_by_bp.GetViewProfile(FormsAppContext.Current, exportParameter.ViewId);
                    var businessProcessIds = viewProfile.cf_business_processes.Select(bp => bp.bp_id).ToList();
                    var businessProcessNames = viewProfile.cf_business_processes.Select(bp => bp.name).ToList();
                    FormsAuditEventFactory.CustomReportDrilldownDownload(
                        HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity,
                        exportParameter.ViewId,
                        viewProfile.view_name,
                        businessProcessIds,
                        businessProcessNames).RecordSuccessOrFailure(errorCode);
                }
            }
            else if (exportParameter.DataType == ExportDataType.CustomReport)
            {
                // Standard and Current modes record the same custom report download event.
                if ((exportParameter.ExportMode == ExportModeType.Standard) ||
                    (exportParameter.ExportMode == ExportModeType.Current))
                {
                    var viewProfile = cf_view_profile_by_bp.GetViewProfile(FormsAppContext.Current, exportParameter.ViewId);
                    var businessProcessIds = viewProfile.cf_business_processes.Select(bp => bp.bp_id).ToList();
                    var businessProcessNames = viewProfile.cf_business_processes.Select(bp => bp.name).ToList();
                    FormsAuditEventFactory.CustomReportDownload(
                        HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity,
                        exportParameter.ViewId,
                        viewProfile.view_name,
                        businessProcessIds,
                        businessProcessNames).RecordSuccessOrFailure(errorCode);
                }
            }
            else if (exportParameter.DataType == ExportDataType.SavedReport)
            {
                // There is no null check on the report here; HasAccess has already thrown
                // NotExistSnapShot for an unknown SrId before any audit can run.
                if (exportParameter.ExportMode == ExportModeType.Current)
                {
                    var staticReport = _StaticReportRepo.GetStaticReportInstance(exportParameter.SrId);
                    var businessProcessIds = staticReport.static_report_process_mapping.Select(bp => bp.bp_id).ToList();
                    var businessProcessNames = staticReport.static_report_process_mapping.Select(bp => bp.bp_name).ToList();
                    FormsAuditEventFactory.SnapshotDownload(
                        HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity,
                        staticReport.sr_id,
                        staticReport.name,
                        businessProcessIds,
                        businessProcessNames).RecordSuccessOrFailure(errorCode);
                }
            }
        }

        /// <summary>
        /// Reads ViewId, SrId, BpId and Filter from the exportParameter field rather than from
        /// arguments, so it must run after that field is deserialized.
        /// </summary>
        private bool HasAccess(ExportDataType edt, ExportModeType emt)
        {
            if ((edt == ExportDataType.BPInstance && (emt == ExportModeType.Standard || emt == ExportModeType.Drill)) ||
                (edt == ExportDataType.CustomReport))
            {
                // Existence of the view profile is checked before the user's available views are
                // consulted.
                cf_view_profile_by_bp.CheckViewProfileExists(FormsAppContext.Current, exportParameter.ViewId);
                var availableviewIdList = LfFormsRoles.Current.GetAvailableViewIdList(FormsAppContext.Current);
                // A null list of available views grants access; otherwise the requested ViewId
                // must be in the list.
                if (availableviewIdList != null)
                {
                    return availableviewIdList.Select(v => v.view_id).Contains(exportParameter.ViewId);
                }
                else
                {
                    return true;
                }
            }
            else if (edt == ExportDataType.SavedReport)
            {
                // A missing snapshot throws NotExistSnapShot instead of returning false, so it is
                // not audited as NotAuthorized.
                if (!_StaticReportRepo.StaticReportExists(exportParameter.SrId))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NotExistSnapShot);
                }

                return LfFormsRoles.Current.HasSrInstanceViewAccess(FormsAppContext.Current, exportParameter.SrId);
            }
            else if ((edt == ExportDataType.BPInstance || edt == ExportDataType.TaskInstance) && emt == ExportModeType.Current)
            {
                // Current-mode instance and task exports need the Responder role on BpId in any
                // selected group.
                return LfFormsRoles.Current.IsUserInRole(
                    FormsAppContext.Current,
                    FormsBusinessProcessRole.Responder,
                    exportParameter.BpId,
                    TenantScope.AnySelectedGroup);
            }

            // Remaining cases, such as Insights exports and Standard task exports, fall through to
            // the dashboard rule below.
            bool isTerminalStateInFilter = false;
            if (edt == ExportDataType.BPInstance)
            {
                var availableFilter = new BPInstancesFilter();
                availableFilter.AppendFilter(exportParameter.Filter);
                var TerminalState = new HashSet<RoutingMainInstanceStatus>()
                {
                    RoutingMainInstanceStatus.Completed,
                    RoutingMainInstanceStatus.CompletedWithExceptionStates,
                };
                // True only when a status filter exists and every status in it is terminal; a
                // filter of {Completed} gives true, and a null Status gives false.
                isTerminalStateInFilter = availableFilter.Status != null && !availableFilter.Status.Except(TerminalState).Any();
            }

            // Access is granted without a dashboard check only for non-task data whose filter is
            // not terminal-only, outside Insights mode. For example, a Standard TaskInstance
            // export or a BPInstance Insights export needs PerformanceDashboard view access on
            // BpId.
            return (!(edt == ExportDataType.TaskInstance || isTerminalStateInFilter)
                     && emt != ExportModeType.Insights)
                 || LfFormsRoles.Current.HasDashboardViewAccess(
                     FormsAppContext.Current,
                     exportParameter.BpId,
                     DashboardType.PerformanceDashboard);
        }

        /// <summary>
        /// An empty FileName from the export service redirects to an error page; otherwise the
        /// stream is copied to the response and disposed by the using block.
        /// </summary>
        private void WriteFileBackToResponse(FileExportResultMessage fileExportMessage, HttpContext context, FormExportServiceProxy exportServiceProxy)
        {
            if (!string.IsNullOrEmpty(fileExportMessage.FileName))
            {
                using (fileExportMessage.FileStream)
                {
                    // All three lookups run whatever the data type, and at least one must find a
                    // record or the export fails.
                    var process = _BusinessRepo.GetBusinessProcessByBpId(exportParameter.BpId);
                    var viewProfile = cf_view_profile_by_bp.GetViewProfile(FormsAppContext.Current, exportParameter.ViewId);
                    var staticReport = _StaticReportRepo.GetStaticReportInstance(exportParameter.SrId);

                    if (process == null && viewProfile == null && staticReport == null)
                    {
                        throw new ArgumentNullException("bp/vp/sr");
                    }

                    // DateFormat can still be null when ProcessRequest skipped the locale setup
                    // because Download was set.
                    if (exportParameter.DateFormat == null)
                    {
                        string sessionDateFormat = (string)context.Session["DefaultDateFormat"];
                        if (string.IsNullOrEmpty(sessionDateFormat))
                        {
                            exportParameter.DateFormat = Localization.RetrieveDateFormat(Localization.GetCurrentCulturalInfo(), ConfigurationManager.AppSettings);
                        }
                        else
                        {
                            exportParameter.DateFormat = sessionDateFormat.Replace('D', 'd').Replace('Y', 'y').Replace("a", "tt");
                        }
                    }

                    // Only the whole hours of the profile zone's base offset are used, so a zone
                    // at UTC+05:30 adds 5 hours and daylight saving is not applied.
                    int timeOffset = TimeZoneInfo.FindSystemTimeZoneById(cf_user_profile.TryGetTimeZoneBySID(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.Current.User.Identity).SID)).BaseUtcOffset.Hours;
                    string currentTime = DateTime.UtcNow
                                                 .AddHours(timeOffset)
                                                 .ToString(exportParameter.DateFormat, Thread.CurrentThread.CurrentCulture);
                    // The process name is used when BpId matches a process; otherwise a label for
                    // the data type is used.
                    string reportName = (process == null) ? GetReportTypeName(exportParameter.DataType) : process.name;
                    string jsTitle = exportParameter.Title ?? "";
                    // We need to sanitize the filename because we want to remove illegal characters before we create the filename to surface to users.
                    foreach (var invalidChar in Path.GetInvalidFileNameChars())
                    {
                        // Each character not allowed in file names becomes an underscore in all
                        // three name parts.
                        currentTime = currentTime.Replace(invalidChar, '_');
                        reportName = reportName.Replace(invalidChar, '_');
                        jsTitle = jsTitle.Replace(invalidChar, '_');
                    }

                    // We need to replace the space with underscore because it will be used as Content-Disposition header.
                    currentTime = currentTime.Replace(' ', '_');
                    reportName = reportName.Replace(' ', '_');
                    jsTitle = jsTitle.Replace(' ', '_');
                    // Truncation happens after the replacements, so the limit applies to the
                    // cleaned text.
                    if (MAX_NAME_LENGTH < reportName.Length)
                    {
                        reportName = reportName.Substring(0, MAX_NAME_LENGTH);
                    }

                    if (MAX_NAME_LENGTH < jsTitle.Length)
                    {
                        jsTitle = jsTitle.Substring(0, MAX_NAME_LENGTH);
                    }

                    // WithStar adds the weekends-excluded resource text as the fourth placeholder
                    // before the extension is appended.
                    string fileName = string.Format(FileNameFormat, reportName, jsTitle, currentTime, exportParameter.WithStar ? Resources.STR_WEEKENDS_EXCLUDED : "") + fileExtension;

                    // The header text is built for the requesting browser from the already cleaned
                    // file name.
                    context.Response.AppendHeader("content-disposition", StringUtility.Current.GetContentDispositionString(fileName, context.Request.Browser, false));
                    context.Response.ContentType = contentType;
                    fileExportMessage.FileStream.CopyTo(context.Response.OutputStream);
                    // Flush sends the file; ProcessRequest's finally block then ends the response.
                    context.Response.Flush();
                }
            }
            else
            {
                // endResponse is false, so ProcessRequest goes on to record the audit event and
                // then ends the response in its finally block.
                context.Response.Redirect("~/Home/Error/411", false);
            }
        }

        /// <summary>
        /// Used only when no process was found. BPInstance, CustomReport and any unlisted type all
        /// get the custom report label.
        /// </summary>
        private string GetReportTypeName(ExportDataType reportType)
        {
            switch (reportType)
            {
                case ExportDataType.SavedReport:
                    return Resources.STR_SAVED_SNAPSHOT;

                case ExportDataType.TaskInstance:
                    return Resources.STR_TASKS;

                case ExportDataType.BPInstance:
                default:
                    return Resources.STR_CUSTOM_REPORT;
            }
        }

        /// <summary>
        /// Excel shares the default branch, so any unlisted file type is saved as .xlsx.
        /// </summary>
        private string GetFileExtension(ExportFileType exportFileType)
        {
            switch (exportFileType)
            {
                case ExportFileType.Csv:
                    return ".csv";

                case ExportFileType.Excel:
                default:
                    return ".xlsx";

                case ExportFileType.Image:
                    return ".jpeg";

                case ExportFileType.Pdf:
                    return ".pdf";
            }
        }

        /// <summary>
        /// Matches GetFileExtension case for case, so an unlisted type gets the spreadsheet content
        /// type together with the .xlsx extension.
        /// </summary>
        private string GetContentType(ExportFileType exportFileType)
        {
            switch (exportFileType)
            {
                case ExportFileType.Csv:
                    return "Application/octet-stream";
                case ExportFileType.Excel:
                default:
                    return "Application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ExportFileType.Image:
                    return "image/JPEG";
                case ExportFileType.Pdf:
                    return "application/pdf";
            }
        }
    }
}
