/*
 * Sends a dashboard snapshot that was already rendered into the temp folder, then deletes that
 * temp file. ProcessRequest takes bpid, format (jpeg or pdf), an optional client date pattern and
 * tempFileName. It builds the download name from the business process name, a localized report
 * title and the current time shifted by the user's time-zone offset. Any failure inside the try is
 * logged and redirected to the DASHBOARD_SNAPSHPOT_FAIL error page, and the finally block deletes
 * the temp file whether or not it was sent.
 */
using E_Forms.Infrastructure;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using WebCommonCtrls;

namespace E_Forms.Handlers
{
    /// <summary>
    /// Download dashboard snapshot
    /// </summary>
    public class DownloadDashboard : IHttpHandler
    {
        /// <summary>
        /// Produces title_reportTitle_date followed by "." and then the format, e.g.
        /// "Leave_Request", "Report" and date text "X" give "Leave_Request_Report_X.jpeg".
        /// </summary>
        private static string FileNameFormat = "{0}_{1}_{2}{3}";
        /// <summary>
        /// Applies separately to the process title and the report title; the date part is not cut.
        /// </summary>
        private const int MAX_NAME_LENGTH = 100;

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = HttpContext.Current.Request;
            HttpResponse response = HttpContext.Current.Response;
            string FOLDER = InstallProperty.TempFileFolderPath;

            // This parse runs before the try, so a missing or non-numeric bpid throws without the
            // error redirect and without the finally deletion.
            int bpid = int.Parse(request["bpid"]);
            string format = request["format"];
            var validSnipFormats = new[] { "jpeg", "pdf" };
            // A missing or unknown format becomes "jpeg"; the same value builds both the path that
            // is read and the path that is deleted.
            if (!validSnipFormats.Contains(format))
            {
                format = validSnipFormats[0];
            }
            string dateFormat = request["dateFormat"];


            try
            {
                var bizProc = FormsAppContext.Current.BusinessProcessRepository.GetBusinessProcessByBpId(bpid, null);
                string df = Localization.RetrieveDateFormat(Localization.GetCurrentCulturalInfo(), ConfigurationManager.AppSettings);
                if (!string.IsNullOrEmpty(dateFormat))
                {
                    // Converts a client pattern to .NET form, e.g. "DD/MM/YYYY h:mm a" becomes
                    // "dd/MM/yyyy h:mm tt"; every lowercase "a" is replaced.
                    df = dateFormat.Replace('D', 'd').Replace('Y', 'y').Replace("a", "tt");
                }

                // Only the whole hours of the zone's standard offset are used, so a +05:30 zone
                // shifts by 5 hours and daylight saving is not added. The identity must be an
                // ObnevioIdentity for the cast to succeed.
                var offset = TimeZoneInfo.FindSystemTimeZoneById(cf_user_profile.TryGetTimeZoneBySID(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.Current.User.Identity).SID)).BaseUtcOffset.Hours;
                var dateString = DateTime.UtcNow.AddHours(offset).ToString(df, Thread.CurrentThread.CurrentCulture);

                string date = dateString;
                string title = bizProc.name;
                string reportTitle = FormsResource.Properties.Resources.STR_OPERATIONAL_REPORT;
                // Characters that are not allowed in file names become '_', and spaces are
                // replaced after this loop.
                foreach (char t in Path.GetInvalidFileNameChars())
                {
                    date = date.Replace(t, '_');
                    title = title.Replace(t, '_');
                    reportTitle = reportTitle.Replace(t, '_');
                }

                date = date.Replace(' ', '_');
                title = title.Replace(' ', '_');
                reportTitle = reportTitle.Replace(' ', '_');

                if (reportTitle.Length > MAX_NAME_LENGTH)
                {
                    reportTitle = reportTitle.Substring(0, MAX_NAME_LENGTH);
                }
                if (title.Length > MAX_NAME_LENGTH)
                {
                    title = title.Substring(0, MAX_NAME_LENGTH);
                }

                string fileName = string.Format(FileNameFormat, title, reportTitle, date, ".") + format;

                // Path.GetFileName strips any directory part from tempFileName; FOLDER is joined
                // without a separator, so it must end with one.
                var diskFileName = FOLDER + Path.GetFileName(request["tempFileName"]) + "." + format;
                if (!File.Exists(diskFileName))
                {
                    throw new FileNotFoundException(diskFileName);
                }

                // The whole file is read into memory and flushed before the finally block removes
                // it from disk.
                byte[] data = File.ReadAllBytes(diskFileName);
                context.Response.AddHeader("Content-Type", "application/octet-stream");
                context.Response.AddHeader("Content-Disposition", StringUtility.Current.GetContentDispositionString(fileName, context.Request.Browser, false));
                context.Response.BinaryWrite(data);
                context.Response.Flush();
            }
            catch (Exception exception)
            {
                // Every failure, including a missing file, is reported under the single
                // DASHBOARD_SNAPSHPOT_FAIL code, with the original exception wrapped for the log.
                LFFormsException lfException = LFFormsExceptionFactory.Current.NewExceptionToLog(exception, FormsErrorCode.DASHBOARD_SNAPSHPOT_FAIL);

                FormsLoggingService.Current.HandleError(FormsAppContext.Current, lfException);
                context.Response.Redirect(string.Format("~/Home/Error/LF{0}", (int)FormsErrorCode.DASHBOARD_SNAPSHPOT_FAIL), true);
            }
            finally
            {
                // Rebuilds the same path to delete it; File.Delete does not throw when the file is
                // already gone.
                File.Delete(FOLDER + Path.GetFileName(request["tempFileName"]) + "." + format);
            }
        }

        /// <summary>
        /// Gets whether another request can use the IHttpHandler
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
