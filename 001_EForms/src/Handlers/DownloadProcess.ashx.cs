/*
 * Sends a process diagram image that was already generated into the temp folder, names it after
 * its business process and process, and deletes the temp file afterwards. ProcessRequest parses
 * pid and a format from tiff, png, jpeg or bmp, loads the process and its parent business process
 * to build the name, and reads FOLDER plus "{pid}-IMG.{format}". Errors are logged and redirected
 * to an LF error page, and the temp file is deleted in every case that reaches the try.
 */
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.IO;
using System.Linq;
using System.Web;
using WebCommonCtrls;

namespace E_Forms.Handlers
{
    /// <summary>
    /// Download Process image
    /// </summary>
    public class DownloadProcess : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// A new helper is created with each handler instance, and IsReusable returning false means
        /// one instance per request.
        /// </summary>
        private IFileNameHelper fileNameHelper = new FileNameHelper();

        /// <summary>
        /// Action is executed when a request is made to the handler
        /// </summary>
        /// <param name="context">Http context</param>
        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = HttpContext.Current.Request;
            HttpResponse response = HttpContext.Current.Response;
            string FOLDER = InstallProperty.TempFileFolderPath;

            // This parse sits outside the try, so a bad pid throws without the error redirect or
            // the temp-file deletion.
            int pid = int.Parse(request["pid"]);
            string format = request["format"];
            var validSnipFormats = new[] { "tiff", "png", "jpeg", "bmp" };
            if (!validSnipFormats.Contains(format))
            {
                // A missing or unknown format falls back to "tiff".
                format = validSnipFormats[0];
            }

            try
            {
                var proc = FormsAppContext.Current.BusinessProcessRepository.GetProcessById(pid, default(ProcessPreLoading));
                if (proc == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NOT_RETRIEVE_PROCESS);
                }

                // The parent business process is required because its name leads the download file
                // name.
                var procParent = proc.cf_business_processes;
                if (procParent == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_BP_FOUND);
                }

                // For example, business process "Onboarding" and process "Approval" are joined as
                // "Onboarding Approval" before MakeValidFileName adjusts them; the false argument
                // is interpreted by the helper.
                var rootFileName = this.fileNameHelper.MakeValidFileName(procParent.name + " " + proc.process_name, false);

                // The temp path depends only on pid and format, e.g. pid 42 with png reads FOLDER
                // + "42-IMG.png".
                var diskFileName = FOLDER + pid.ToString() + "-IMG." + format;
                if (!File.Exists(diskFileName))
                {
                    // A missing image file is reported as IMAGE_ERROR_GENERATING.
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.IMAGE_ERROR_GENERATING);
                }

                byte[] data = File.ReadAllBytes(diskFileName);
                context.Response.AddHeader("Content-Type", "application/octet-stream");
                context.Response.AddHeader("Content-Disposition", StringUtility.Current.GetContentDispositionString(rootFileName + "." + format, context.Request.Browser, false));
                context.Response.BinaryWrite(data);
                context.Response.Flush();      
            }
            catch (Exception exception)
            {
                // IMAGE_ERROR_GENERATING is passed as the default, but the redirect uses whatever
                // code the returned exception reports.
                var lfEx = LFFormsExceptionFactory.Current.NewExceptionToLog(exception, FormsErrorCode.IMAGE_ERROR_GENERATING);

                FormsLoggingService.Current.HandleError(FormsAppContext.Current, lfEx);
                context.Response.Redirect("~/Home/Error/LF" + ((int)(lfEx.GetErrorCode())).ToString(), true);
            }
            finally
            {
                // Deletion runs after success and failure alike; File.Delete does not throw for a
                // file that no longer exists.
                File.Delete(FOLDER + pid.ToString() + "-IMG." + format);
            }
        }

        /// <summary>
        /// Gets a value indicating whether Another request can use the IHttpHandler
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
