using System.Diagnostics;
using WebCommonCtrls;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Logs the database operations of an application context (the commands Entity Framework sends, as it reports them)
    /// to the application's log under the context's name, as the log policy threshold (option LogPolicyThreshold) says:
    /// <see cref="LogPolicy.LogAll"/> logs them, <see cref="LogPolicy.None"/> nothing.
    /// </summary>
    public class OperationLogger : Logger
    {
        public OperationLogger(string source, LogPolicy threshold)
        {
            Source = source;
            Threshold = threshold;
        }

        /// <summary>The name of the context whose operations are logged.</summary>
        public string Source { get; private set; }

        /// <summary>Which operations are logged.</summary>
        public LogPolicy Threshold { get; private set; }

        /// <summary>Logs an operation (a piece of the command text Entity Framework reports).</summary>
        public void Log(string operation)
        {
            if (Threshold == LogPolicy.None || string.IsNullOrWhiteSpace(operation))
            {
                return;
            }
            WriteLogEntry(LogLevel.INFORMATION, operation, Source + ": " + operation.Trim(), EventLogEntryType.Information);
        }
    }
}
