/*
 * Switches the tracing option on with a temporary folder, starts the trace, writes through
 * System.Diagnostics.Trace, stops it, and checks that the log holds only what was written in
 * between. The finally block resets the options so later tests do not trace.
 */
using System.Diagnostics;
using System.IO;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The routing service's repository access tracing: on while the RATracing option is on, into the RATracingPath folder.</summary>
    public class RepositoryTracingTests
    {
        private static void SetTracing(bool on, string path)
        {
            using (var context = new TestAppContext())
            using (var options = new OptionRepository(context))
            {
                options.SetRATracingPath(path);
                options.SetRATracing(on);
            }
        }

        [Fact]
        public void TracesIntoTheConfiguredFolderUntilStopped()
        {
            // A random folder name keeps runs from reading each other's logs.
            string folder = Path.Combine(Path.GetTempPath(), "ratrace-" + Path.GetRandomFileName());
            SetTracing(true, folder);
            try
            {
                RepositoryTracingService.StartTrace();
                Trace.WriteLine("repository call");
                RepositoryTracingService.StopTrace();
                Trace.WriteLine("after stop");
                // The log has a fixed file name inside the configured folder.
                string traced = File.ReadAllText(Path.Combine(folder, "RoutingEngineService_RATrace.log"));
                Assert.Contains("repository call", traced);
                Assert.DoesNotContain("after stop", traced);
            }
            finally
            {
                // This runs even when an assertion fails, clearing the path and turning tracing
                // off.
                SetTracing(false, null);
            }
        }
    }
}
