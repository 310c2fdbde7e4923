/*
 * Sends the shared logger's output to a TraceListener that collects text, then initializes the
 * logger at level Medium. It checks which FormsLogger calls reach the trace: an Error message is
 * written with its function name, a Large-level message is not written, and an exception's inner
 * message is written along with the outer one.
 */
using System;
using System.Diagnostics;
using System.Text;
using E_Forms.WebCommonCtrlOverrides;
using WebCommonCtrls;
using Xunit;

namespace Tests
{
    /// <summary>The web application's log (FormsLogger) as it writes through the shared logger at the configured level.</summary>
    public class LoggingTests
    {
        /// <summary>
        /// Collects every trace write in one buffer so the test can search the combined log text.
        /// </summary>
        private class Capture : TraceListener
        {
            public readonly StringBuilder Text = new StringBuilder();
            public override void Write(string message) { Text.Append(message); }
            public override void WriteLine(string message) { Text.AppendLine(message); }
        }

        [Fact]
        public void MessagesAtOrBelowTheConfiguredLevelAreWrittenWithTheirFunction()
        {
            var capture = new Capture();
            // The listener is removed in the finally block so it stops collecting output after
            // this test, even if a log call throws.
            Trace.Listeners.Add(capture);
            try
            {
                Logger.Initialize("Forms", "Medium");
                FormsLogger.LogError("The form could not be saved.", LogLevel.Error, "SaveForm");
                FormsLogger.LogInformation("Client details.", LogLevel.Large, "SaveForm");
                FormsLogger.LogException(new InvalidOperationException("outer", new ArgumentException("inner")));
            }
            finally
            {
                Trace.Listeners.Remove(capture);
            }

            string log = capture.Text.ToString();
            Assert.Contains("Message: The form could not be saved.", log);
            Assert.Contains("Function: SaveForm", log);
            Assert.DoesNotContain("Client details.", log);
            Assert.Contains("Message: outer", log);
            Assert.Contains("Message: inner", log);
        }
    }
}
