/*
 * An HTTP module that, at the start of each request to the file upload handler, checks the
 * declared request length against a limit posted with the form. When the limit is reached, it logs
 * an error and ends the response with a single error table row as plain text.
 */
using System;
using System.Reflection;
using System.Web;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;

namespace E_Forms.Infrastructure
{
    public class UploadFilterModule : IHttpModule
    {
        private HttpWorkerRequest hwr;

        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.PreSendRequestContent += context_PreSendRequestContent;
            context.BeginRequest += BeginRequest;
            context.Error += application_Error;

        }

        private void context_PreSendRequestContent(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
        }

        private void BeginRequest(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;


            if (application.Context.Request.FilePath.EndsWith("/Handlers/FileUploadHandler.ashx"))
            {
                try
                {
                    var context = application.Context;
                    // WorkerRequest is a non-public property of HttpContext, so it is read through
                    // reflection; any exception here or below lands in the catch and the request
                    // goes on.
                    hwr =
                        (HttpWorkerRequest)context.GetType().GetProperty("WorkerRequest", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context, null);
                    hwr.GetUserToken();
                    var entityContext = (IEntityContext)FormsAppContext.Current;
                    var request = application.Context.Request;
                    // When the form has no fileMaxSize field, the value falls back to 4 * 1024.
                    var fileMaxSize = request.Form["fileMaxSize"] != null ? uint.Parse(request.Form["fileMaxSize"]) : 4 * 1024;
                    // The value is read as megabytes, so 5 gives 5 * 1048576 = 5242880 bytes,
                    // while 4096 (also the default) maps to uint.MaxValue.
                    var maxUploadSize = fileMaxSize == 4 * 1024 ? uint.MaxValue : (fileMaxSize * 1048576);
                    // Check if content length is greater than the max content length
                    if (request.ContentLength >= maxUploadSize)
                    {
                        LFFormsException exception;
                        // The limit is a whole number of megabytes, so this integer-division test
                        // is true only when fileMaxSize is 0, and the message then gives the limit
                        // in kilobytes.
                        if (maxUploadSize / 1048576 < 1)
                        {
                            exception = LFFormsExceptionFactory.Current.NewExceptionToLog(
                                FormsErrorCode.FORMS_UPLOAD_SMALLERTHAN_1MB, 
                                (maxUploadSize / 1024).ToString("0.##"));
                        }
                        else
                        {
                            exception = LFFormsExceptionFactory.Current.NewExceptionToLog(
                                FormsErrorCode.FORMS_UPLOAD_LARGERTHAN_THRESHOLD,
                                (maxUploadSize / 1048576).ToString("0.##"));

                        }
                        FormsLoggingService.Current.HandleError(entityContext, exception);
                        context.Response.ContentType = "text/plain";
                        context.Response.Write("<tr class=\"error\"><td>" + exception.Message + "</td></tr>");
                        // Response.End stops further processing of this request.
                        context.Response.End();
                    }
                }
                catch (Exception ex)
                {
                    // Do not sent invalid content length. 
                    String error = ex.Message;
                }
            }
        }

        private void application_Error(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
        }
    }
}
