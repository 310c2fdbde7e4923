using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Diagnostics;
using System.Web.Script.Serialization;
using WebCommonCtrls;
using FormsResource.Properties;
using System.Reflection;

namespace E_Forms.WebCommonCtrlOverrides
{
    public class FormsLogger : WebCommonCtrls.Logger
    {
        /// <summary>
        /// Logs an exception and its inner exceptions
        /// using the default Error log level.
        /// </summary>
        /// <param name="ex"></param>
        /// /// <param name="EntryType">Specifies the EventLogEntryType for the log written to windows event logs. The default value is Error</param>
        /// //// <param name="AdditionalHeaderMessage"> Specifies an additional message piped to the beginning of the log message.</param>
        public static void LogException(Exception ex, EventLogEntryType EntryType = EventLogEntryType.Error, string AdditionalHeaderMessage = null)
        {
            // Always logged at Error level whatever EntryType is; EntryType only sets the event
            // log entry type.
            LogLevel Loglevel = LogLevel.Error;
            if (!CheckLogLevel(Loglevel))
                return;

            StringBuilder sb = LogHeader();

            string message = string.Empty;

            StringBuilder sb2 = new StringBuilder();
            if (AdditionalHeaderMessage != null)
                sb2.AppendLine(AdditionalHeaderMessage);

            // Walks the whole chain from outermost to innermost, so every level's message and
            // stack trace is logged.
            for (Exception exception = ex; exception != null; exception = exception.InnerException)
            {
                sb2.AppendLine(string.Format(Resources.STR_LOG_MSG, exception.Message));
                sb2.AppendLine(string.Format(Resources.STR_LOG_STACK_TRACE, exception.StackTrace));
            }

            message = sb2.ToString();

            // The full entry is header plus body; the body alone is passed as the second text.
            WriteLogEntry(Loglevel, sb.ToString() + message, message, EntryType);
        }

        /// <summary>
        /// Logs an exception using LogException along with an error response
        /// </summary>
        /// <param name="ex"></param>
        /// /// <param name="EntryType">Specifies the EventLogEntryType for the log written to windows event logs. The default value is Error</param>
        /// /// <param name="addParams"> Dictionary of additional key value pairs  passed to the client.</param>
        public static void LogExceptionAndEndResponse(Exception ex, EventLogEntryType EntryType = EventLogEntryType.Error, Dictionary<string, object> addParams = null)
        {
            const string jsonError = "jsonerror";
            // EntryType is not forwarded here, so the log entry always uses the default Error
            // type.
            LogException(ex);

            // Requires a live request; HttpContext.Current is dereferenced without a null check.
            HttpResponse response = HttpContext.Current.Response;
            response.ContentType = "text/html";

            // Most Forms handlers look for this
            response.AddHeader(jsonError, "true");

            // Most UI's will look for JSON on a failed request (500). 
            // By default, if the response doesn't have a Content-Type: text/json, 
            // IIS strips out the body and just shows friendly error response.
            JavaScriptSerializer serializer = new JavaScriptSerializer(new ManualResolver());
            Dictionary<string, object> error = new Dictionary<string, object>();
            // Only one level is unwrapped: the client sees the immediate inner exception, not the
            // innermost.
            if (ex.InnerException != null)
            {
                error["message"] = ex.InnerException.Message;
                error["exceptionType"] = ex.InnerException.GetType().ToString();
                error["entryType"] = ((int)EntryType).ToString();
            }
            else
            {
                error["message"] = ex.Message;
                error["exceptionType"] = ex.GetType().ToString();
                error["entryType"] = ((int)EntryType).ToString();
            }

            // Applied last, so keys such as "message" in addParams overwrite the generated values.
            if (addParams != null)
            {
                foreach (KeyValuePair<string, object> entry in addParams)
                {
                    error[entry.Key] = entry.Value;
                }
            }

            response.Output.Write(serializer.Serialize(error));

            // Only Error gives 500; Warning or Information send the same error body and header
            // with 200.
            response.StatusCode = EntryType == EventLogEntryType.Error ? 500 : 200;
            // Keeps IIS from replacing the 500 body with its custom error page.
            response.TrySkipIisCustomErrors = true;
            // Skips the remaining pipeline events, but the calling code still runs after this
            // returns.
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Produces error log if the current log level is lower or equal to the parameter loglevel.
        /// Formats to append standard log header.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="loglevel"></param>
        /// <param name="callingfunction"></param>
        public static void LogError(string msg = "", LogLevel loglevel = LogLevel.Error, string callingfunction = "")
        {
            if (!CheckLogLevel(loglevel))
                return;

            WriteLogEntry(loglevel, FormatMessage(msg, callingfunction), string.Format(Resources.STR_LOG_FUNCTION, callingfunction), EventLogEntryType.Error);
            return;
        }

        public static void LogInformation(string msg = "", LogLevel loglevel = LogLevel.Medium, string callingfunction = "")
        {
            if (!CheckLogLevel(loglevel))
                return;

            WriteLogEntry(loglevel, FormatMessage(msg, callingfunction), string.Format(Resources.STR_LOG_FUNCTION, callingfunction), EventLogEntryType.Information);
            return;
        }

        private static string FormatMessage(string msg, string callingfunction)
        {
            if (string.IsNullOrEmpty(callingfunction))
            {
                StackTrace stackTrace = new StackTrace();
                // Frame 1 is FormatMessage's direct caller, so this records LogError or
                // LogInformation, not the code that called them.
                callingfunction = stackTrace.GetFrame(1).GetMethod().Name;
            }

            StringBuilder sb = LogHeader();
            sb.AppendLine(string.Format(Resources.STR_LOG_FUNCTION, callingfunction));

            if (!string.IsNullOrEmpty(msg))
                sb.AppendLine(string.Format(Resources.STR_LOG_MSG, msg));

            return sb.ToString();
        }

        #region Private helper members

        private static string ConstructLogMessage(string message, string functionName, string url)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(GetTimeStamp());

            LogClientStats(ref sb);

            string username = HttpContext.Current.User.Identity.Name.ToString();
            if (!string.IsNullOrEmpty(username))
                sb.AppendLine(string.Format(Resources.STR_LOG_USER, username));

            if (url != null)
                sb.AppendLine(string.Format(Resources.STR_LOG_URL, url));

            if (functionName != null && functionName.Length > 0)
                sb.AppendLine(string.Format(Resources.STR_LOG_FUNCTION, functionName));

            sb.AppendLine(string.Format(Resources.STR_LOG_MSG, message));

            string s = sb.ToString();
            return s;
        }

        private static void LogClientStats(ref StringBuilder sb)
        {
            // Browser and IP lines are added only at the Large log level.
            if (!CheckLogLevel(LogLevel.Large))
                return;

            HttpContext context = HttpContext.Current;
            if (context != null)
            {
               HttpSessionState session = context.Session;;
               HttpRequest request = context.Request;

                sb.AppendLine(string.Format(Resources.STR_LOG_BROWSER, request.UserAgent));
                // Any failure reading the client address is swallowed so that logging itself does
                // not throw.
                try
                {
                    sb.AppendLine(string.Format(Resources.STR_LOG_IP_ADDRESS, request.UserHostAddress));
                }
                catch(Exception )
                {
                }
         
            }
        }

        private static StringBuilder LogHeader()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(GetTimeStamp());

            // Unlike ConstructLogMessage, this guards against a missing context or user, so it can
            // run outside a request.
            if (HttpContext.Current != null && HttpContext.Current.User != null)
            {
                string username = HttpContext.Current.User.Identity.Name.ToString();
                if (!string.IsNullOrEmpty(username))
                    sb.AppendLine(string.Format(Resources.STR_LOG_USER, username));
            }

            string url = GetUrl();
            // GetUrl returns a formatted line even for an empty URL, so outside a request an empty
            // URL line is still appended.
            if (!string.IsNullOrEmpty(url))
                sb.AppendLine(url);

            LogClientStats(ref sb);
            return sb;
        }

        private static string GetTimeStamp()
        {
            HttpContext curContext = HttpContext.Current;
            // Outside a request the current UTC time is used; inside one, the request's own start
            // timestamp replaces it.
            DateTime timestamp = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            string sessionId = "";
            if (curContext != null)
            {
                timestamp = curContext.Timestamp;
                HttpSessionState session = curContext.Session;
                // Session can be null (no session state for this handler), leaving the session id
                // empty.
                if (session != null)
                {
                    sessionId = session.SessionID;
                }
            }

            return string.Format(Resources.STR_LOG_SESSION , timestamp, sessionId);
        }

        private static string GetUrl()
        {
            HttpRequest r = HttpContext.Current == null ? null : HttpContext.Current.Request;
            string url = "";
            if (r != null)
                url = r.RawUrl;

            // Only a null RawUrl gives ""; an empty URL is still formatted.
            if (url != null)
                return string.Format(Resources.STR_LOG_URL, url);

            return "";
        }
        #endregion

       
        /// <summary>
        ///     Resolves a JavaScript type to a .NET type
        /// </summary>
        /// <see cref="http://stackoverflow.com/questions/5236046/custom-jsonserialization-interpreting-strings-as-int-and-datetime#answer-5253349" />
        public class ManualResolver : SimpleTypeResolver
        {
            /// <summary>
            ///     Disables server side type resolution.
            /// </summary>
            public override string ResolveTypeId(Type type)
            {
                // Returning null means the serializer writes no type id field into the JSON.
                return null;
            }
        }
    }
}
