/*
 * Asynchronously produces a submitted form as a PDF download. A request without the SubAuthKey
 * cookie goes to the 403 page. Otherwise the cookie value, the authKey and timeZone request
 * values, the caller's identity and the session's culture name are passed to
 * FormController.GetSubmissionPDFAndFormData. The returned bytes are written as an attachment
 * named after the form title. A DATA_NOT_FOUND error sends the user to the 410 page; any other
 * failure is logged and redirected to the LOAD_PROCESS_FAILURE error page.
 */
using E_Forms.Controllers;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Web;
using WebCommonCtrls;

namespace E_Forms.Handlers
{
    /// <summary>
    /// Download submitted form as PDF
    /// </summary>
    public class DownloadSubmission : HttpTaskAsyncHandler, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Limits the form-title part of the download name; ".pdf" is added after truncation.
        /// </summary>
        private int MAX_FILENAME_LENGTH = 50;

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            HttpRequest request = HttpContext.Current.Request;
            HttpResponse response = HttpContext.Current.Response;
            try
            {
                HttpCookie cookie = request.Cookies["SubAuthKey"];
                if (cookie == null)
                {
                    // Without the cookie the controller is never called and the user is sent to
                    // the 403 page.
                    response.Redirect("~/Home/Error/403", true);
                    return;
                }
                else
                {
                    string subAuthKey = cookie.Value;

                    using (var context2 = new LFFormsEntities())
                    {
                        // The culture stored in session supplies the language, e.g. a stored fr-FR
                        // culture gives "fr-FR"; when none is stored, "en-us" is used.
                        CultureInfo culture = (CultureInfo)context.Session["Culture"];
                        var languageCode = "en-us";
                        if (culture != null)
                        {
                            languageCode = culture.Name;
                        }

                        string authKey = request["authKey"];

                        string timeZone = request["timeZone"];

                        // Awaiting the controller frees the request thread while the PDF is built;
                        // the result carries the PDF bytes and the form data whose title names the
                        // file.
                        var result = await FormController.GetSubmissionPDFAndFormData(authKey, subAuthKey, timeZone, ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User), languageCode);

                        byte[] attachment = result.AttachmentData;
                        string fileName = result.FormData.formTitle;
                        // A null or empty title falls back to the localized "submitted form"
                        // resource, which is not truncated. A longer title keeps its first 50
                        // characters, e.g. an 80-character title becomes 50 characters plus
                        // ".pdf".
                        if (fileName == null || fileName.Length == 0)
                        {
                            fileName = FormsResource.Properties.Resources.STR_SUBMITTED_FORM;
                        }
                        else if (fileName.Length > MAX_FILENAME_LENGTH)
                        {
                            fileName = fileName.Substring(0, MAX_FILENAME_LENGTH);
                        }

                        context.Response.AddHeader("Content-Type", "application/octet-stream");
                        context.Response.AddHeader("Content-Disposition", StringUtility.Current.GetContentDispositionString(fileName + ".pdf", context.Request.Browser, false));
                        // The whole PDF is held in memory, written in one call and then flushed to
                        // the client.
                        context.Response.BinaryWrite(attachment);
                        context.Response.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                //direct user to 410 page if a submission is old and cannot be found.
                if (ex is LFFormsException && (ex as LFFormsException).GetErrorCode() == FormsErrorCode.DATA_NOT_FOUND)
                {
                    response.Redirect("~/Home/Error/410", true);
                    return;
                }

                FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                response.Clear();
                // All other failures are logged and mapped to the fixed LOAD_PROCESS_FAILURE code,
                // whatever the original error; partial output is cleared first.
                response.Redirect("~/Home/Error/LF" + ((int)FormsErrorCode.LOAD_PROCESS_FAILURE).ToString(), true);
            }
        }

        /// <summary>
        /// Gets a value indicating whether Another request can use the IHttpHandler
        /// </summary>
        public override bool IsReusable
        {
            get
            {
                // False makes ASP.NET create a fresh handler instance for each request.
                return false;
            }
        }
    }
}
