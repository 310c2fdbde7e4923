using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Web;
using FormsResource.Properties;
using Newtonsoft.Json;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using WebCommonCtrls;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The forms application's log and error handling: writes errors (with their code, process, instance and
    /// details), warnings and information to the application's log (<see cref="Logger"/>, at the level the
    /// setting <c>LogLevel</c> sets), and answers an AJAX request that failed with the error as JSON.
    /// </summary>
    public class FormsLoggingService : Logger
    {
        private static readonly FormsLoggingService _Current = new FormsLoggingService();

        /// <summary>
        /// The service.
        /// </summary>
        public static FormsLoggingService Current
        {
            get
            {
                if (!Initialized())
                {
                    Initialize(Resources.STR_APPLICATION_NAME, ConfigurationManager.AppSettings["LogLevel"]);
                }
                return _Current;
            }
        }

        /// <summary>
        /// Logs an error. A forms exception made without "ToLog" is an expected refusal and is logged as
        /// information; any other exception is logged as an error.
        /// </summary>
        /// <param name="context">The application context the error happened in (null: none).</param>
        /// <param name="ex">The error.</param>
        /// <param name="details">More details, logged with it.</param>
        public void HandleError(IEntityContext context, Exception ex, params object[] details)
        {
            LFFormsException lfException = ex as LFFormsException;
            bool expected = lfException != null && !lfException.IsToLog();
            Write(expected ? LogLevel.INFORMATION : LogLevel.Error, expected ? EventLogEntryType.Information : EventLogEntryType.Error, Describe(ex, details), ex.Message);
        }

        /// <summary>
        /// Logs an error as a warning.
        /// </summary>
        public void HandleWarning(IEntityContext context, Exception ex)
        {
            Write(LogLevel.Error, EventLogEntryType.Warning, Describe(ex, null), ex.Message);
        }

        /// <summary>
        /// Logs an error as information (it was handled, e.g. retried).
        /// </summary>
        public void HandleInfoError(IEntityContext context, Exception ex, params object[] details)
        {
            Write(LogLevel.INFORMATION, EventLogEntryType.Information, Describe(ex, details), ex.Message);
        }

        /// <summary>
        /// Answers the current AJAX request with the error: logs it (unless <paramref name="logPolicy"/> is
        /// <see cref="LogPolicy.None"/>), writes it as JSON (message and error code) with status 500 and the
        /// header "jsonerror" that the pages look for, and ends the request when <paramref name="endResponse"/>.
        /// </summary>
        /// <param name="context">The application context.</param>
        /// <param name="ex">The error.</param>
        /// <param name="logPolicy">Whether to log it.</param>
        /// <param name="endResponse">Whether to end the request.</param>
        /// <param name="auditLogRecordCustomProperties">Properties of the audited action, logged with the error.</param>
        public void HandleAjaxErrorAndEndResponse(IEntityContext context, Exception ex, LogPolicy logPolicy = LogPolicy.LogAll, bool endResponse = true, IDictionary<string, string> auditLogRecordCustomProperties = null)
        {
            if (logPolicy != LogPolicy.None)
            {
                List<object> details = new List<object>();
                if (auditLogRecordCustomProperties != null)
                {
                    foreach (KeyValuePair<string, string> property in auditLogRecordCustomProperties)
                    {
                        details.Add(property.Key + ": " + property.Value);
                    }
                }
                HandleError(context, ex, details.ToArray());
            }
            Dictionary<object, object> error = new Dictionary<object, object>();
            LFFormsException lfException = ex as LFFormsException;
            if (lfException != null)
            {
                error["errorCode"] = (int)lfException.GetErrorCode();
                error["errorName"] = lfException.GetErrorCode().ToString();
            }
            WriteJson(ex.Message, true, error, endResponse);
        }

        /// <summary>
        /// Answers the current AJAX request with a message as JSON (status 500 when it is an error, else 200),
        /// with <paramref name="extraInfoToSet"/> added to it, and ends the request.
        /// </summary>
        public void SetAjaxMessageAndEndResponse(IEntityContext context, string message, bool isError, Dictionary<object, object> extraInfoToSet = null)
        {
            WriteJson(message, isError, extraInfoToSet ?? new Dictionary<object, object>(), true);
        }

        /// <summary>Logs information; <paramref name="args"/> are formatted into <paramref name="message"/>.</summary>
        public void LogInfo(string message, string sourceLocation = null, params object[] args)
        {
            Write(LogLevel.INFORMATION, EventLogEntryType.Information, Format(message, args), sourceLocation);
        }

        /// <summary>Logs information.</summary>
        public void LogInfo(IEntityContext context, string message, string sourceLocation)
        {
            Write(LogLevel.INFORMATION, EventLogEntryType.Information, message, sourceLocation);
        }

        /// <summary>Logs details for debugging (written at the level Large only).</summary>
        public void LogDebugInfo(IEntityContext context, string message, string sourceLocation)
        {
            Write(LogLevel.Large, EventLogEntryType.Information, message, sourceLocation);
        }

        /// <summary>Logs details for debugging (written at the level Large only).</summary>
        public void LogDebugInfo(string message, string sourceLocation)
        {
            Write(LogLevel.Large, EventLogEntryType.Information, message, sourceLocation);
        }

        /// <summary>Logs a warning.</summary>
        public void LogWarning(string message, string sourceLocation = null)
        {
            Write(LogLevel.Error, EventLogEntryType.Warning, message, sourceLocation);
        }

        /// <summary>Logs a warning.</summary>
        public void LogWarning(IEntityContext context, string message, string sourceLocation)
        {
            Write(LogLevel.Error, EventLogEntryType.Warning, message, sourceLocation);
        }

        /// <summary>Logs the message of an error code as a warning.</summary>
        public void LogWarning(IEntityContext context, FormsErrorCode errorCode, string sourceLocation)
        {
            Write(LogLevel.Error, EventLogEntryType.Warning, LFFormsExceptionFactory.Current.GetErrorMessageFromCode(errorCode) + " (" + errorCode + ")", sourceLocation);
        }

        /// <summary>Logs an error message.</summary>
        public void LogError(string message, string sourceLocation = null)
        {
            Write(LogLevel.Error, EventLogEntryType.Error, message, sourceLocation);
        }

        private const string RepositoryAccessTraceName = "RepositoryAccessTracing";

        /// <summary>
        /// Starts or stops the tracing of repository access calls as the options say (RATracing on, into the
        /// folder RATracingPath): on, a trace listener writes to a file of its own in that folder (the routing
        /// service's or the web application's); off, or when stopping, the listener is closed and removed.
        /// </summary>
        /// <param name="context">The application context the options are read through.</param>
        /// <param name="isRoutingService">True: the routing engine service traces (its own file).</param>
        /// <param name="stopTrace">True: stop tracing whatever the options say.</param>
        public void InitializeRepositoryAccessTracing(IEntityContext context, bool isRoutingService, bool stopTrace = false)
        {
            TraceListener listener = Trace.Listeners[RepositoryAccessTraceName];
            if (listener != null)
            {
                Trace.Listeners.Remove(listener);
                listener.Close();
            }
            if (stopTrace)
            {
                return;
            }
            using (var options = new Forms.Persistence.EntityFramework.Repositories.OptionRepository(context))
            {
                string path = options.GetRATracingPath();
                if (options.GetRATracing() && !string.IsNullOrEmpty(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                    string file = System.IO.Path.Combine(path, isRoutingService ? "RoutingEngineService_RATrace.log" : "Forms_RATrace.log");
                    Trace.Listeners.Add(new TextWriterTraceListener(file, RepositoryAccessTraceName));
                    Trace.AutoFlush = true;
                    LogInfo("Repository access tracing to " + file, "InitializeRepositoryAccessTracing");
                }
            }
        }

        private static void Write(LogLevel level, EventLogEntryType entryType, string message, string shortMessage)
        {
            if (CheckLogLevel(level))
            {
                WriteLogEntry(level, message, shortMessage ?? string.Empty, entryType);
            }
        }

        private static string Format(string message, object[] args)
        {
            return args == null || args.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, args);
        }

        // The error with its code, process and instance, the details and data added to it, and its inner errors.
        private static string Describe(Exception ex, object[] details)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception exception = ex; exception != null; exception = exception.InnerException)
            {
                sb.AppendLine(string.Format(Resources.STR_LOG_MSG, exception.Message));
                LFFormsException lfException = exception as LFFormsException;
                if (lfException != null)
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Error code: {0} ({1}), business process: {2}, instance: {3}",
                        lfException.GetErrorCode(), (int)lfException.GetErrorCode(), lfException.GetBpId(), lfException.GetInstanceId()));
                }
                foreach (DictionaryEntry entry in exception.Data)
                {
                    if (!(lfException != null && entry.Key is string && ((string)entry.Key == LogKey.ErrorCode || (string)entry.Key == LogKey.BpId || (string)entry.Key == LogKey.InstanceId || (string)entry.Key == LogKey.ToLog)))
                    {
                        sb.AppendLine(entry.Key + ": " + entry.Value);
                    }
                }
                sb.AppendLine(string.Format(Resources.STR_LOG_STACK_TRACE, exception.StackTrace));
            }
            if (details != null)
            {
                foreach (object detail in details)
                {
                    sb.AppendLine(Convert.ToString(detail, CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }

        private static void WriteJson(string message, bool isError, Dictionary<object, object> values, bool endResponse)
        {
            HttpContext httpContext = HttpContext.Current;
            if (httpContext == null)
            {
                return;
            }
            values["message"] = message;
            HttpResponse response = httpContext.Response;
            response.Clear();
            response.ContentType = "application/json";
            if (isError)
            {
                response.AddHeader("jsonerror", "true");
            }
            response.StatusCode = isError ? 500 : 200;
            response.TrySkipIisCustomErrors = true;
            response.Write(JsonConvert.SerializeObject(values));
            if (endResponse)
            {
                httpContext.ApplicationInstance.CompleteRequest();
            }
        }
    }
}
