using System;
using System.Diagnostics;
using System.Text;

namespace WebCommonCtrls
{
    /// <summary>
    /// How much is logged: a message is written when its level is at or below the level the configuration
    /// sets (setting <c>LogLevel</c>, e.g. "Error"; "None" writes nothing).
    /// </summary>
    public enum LogLevel
    {
        /// <summary>Nothing (as a setting).</summary>
        None = 0,
        /// <summary>Written at every level but None.</summary>
        Neutral = 1,
        /// <summary>Errors.</summary>
        Error = 2,
        /// <summary>Information.</summary>
        INFORMATION = 3,
        /// <summary>More information.</summary>
        Medium = 4,
        /// <summary>Everything, with the client's details.</summary>
        Large = 5
    }

    /// <summary>
    /// The application's log: entries go to the trace listeners of the configuration (the product wrote them
    /// to the Windows event log under the application's name), each with its level and entry type.
    /// </summary>
    public class Logger
    {
        private static readonly object _Lock = new object();
        private static string _ApplicationName;
        private static LogLevel _LogLevel = LogLevel.Error;
        private static bool _Initialized;

        /// <summary>Whether <see cref="Initialize"/> was called.</summary>
        public static bool Initialized()
        {
            return _Initialized;
        }

        /// <summary>
        /// Sets the application name the entries are written under and the level (a <see cref="LogLevel"/> name;
        /// an unknown or empty one keeps <see cref="LogLevel.Error"/>).
        /// </summary>
        public static void Initialize(string applicationName, string logLevel)
        {
            lock (_Lock)
            {
                _ApplicationName = applicationName;
                LogLevel level;
                _LogLevel = Enum.TryParse(logLevel, true, out level) ? level : LogLevel.Error;
                _Initialized = true;
            }
        }

        /// <summary>
        /// Writes an exception with its inner exceptions (messages and stack traces).
        /// </summary>
        public static void LogException(Exception ex, EventLogEntryType entryType = EventLogEntryType.Error)
        {
            if (!CheckLogLevel(LogLevel.Error))
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            for (Exception exception = ex; exception != null; exception = exception.InnerException)
            {
                sb.AppendLine(exception.GetType().FullName + ": " + exception.Message);
                sb.AppendLine(exception.StackTrace);
            }
            WriteLogEntry(LogLevel.Error, sb.ToString(), ex == null ? string.Empty : ex.Message, entryType);
        }

        /// <summary>
        /// Writes an exception under the source <paramref name="source"/>; a failure to write is swallowed.
        /// </summary>
        public static void TryLogException(string source, Exception ex, EventLogEntryType entryType)
        {
            try
            {
                if (!_Initialized)
                {
                    Initialize(source, null);
                }
                LogException(ex, entryType);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Whether messages of <paramref name="level"/> are written at the configured level.
        /// </summary>
        protected static bool CheckLogLevel(LogLevel level)
        {
            return level != LogLevel.None && level <= _LogLevel;
        }

        /// <summary>
        /// Writes one entry: the full message, under the application's name, with its entry type.
        /// </summary>
        /// <param name="level">The message's level.</param>
        /// <param name="message">The full message.</param>
        /// <param name="shortMessage">The message in short (its first line in the log).</param>
        /// <param name="entryType">Error, warning or information.</param>
        protected static void WriteLogEntry(LogLevel level, string message, string shortMessage, EventLogEntryType entryType)
        {
            string text = string.Format("{0} [{1}] {2}{3}{4}", _ApplicationName ?? "Forms", level, shortMessage, Environment.NewLine, message);
            switch (entryType)
            {
                case EventLogEntryType.Error:
                case EventLogEntryType.FailureAudit:
                    Trace.TraceError(text);
                    break;
                case EventLogEntryType.Warning:
                    Trace.TraceWarning(text);
                    break;
                default:
                    Trace.TraceInformation(text);
                    break;
            }
        }
    }
}
