/*
 * Turns repository access tracing on or off through the logging service, each time in a new
 * persistence context. StartTrace and StopTrace share _SetTrace, which passes the stop flag
 * through and records the tracing status in the service registry. Errors are logged, not rethrown,
 * so the success message that follows is written even when the change failed.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System;

namespace QuaraZo.Routing
{
    public class RepositoryTracingService
    {
        private static void _SetTrace(bool stopTrace = false)
        {
            using (LFFormsEntities persistenceContext = new LFFormsEntities())
            {
                using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                {
                    try
                    {
                        // The second argument is always true here, so the stop flag is the only
                        // difference between starting and stopping.
                        FormsLoggingService.Current.InitializeRepositoryAccessTracing(context, true, stopTrace);
                        FormsModel.SharedContracts.WCFServiceRegistry.RATracing = FormsModel.SharedContracts.WCFServiceStatus.Query; // enable this to allow us to verify tarcing service is running on this server instance in the wrapping service call.

                    }
                    catch (Exception ex)
                    {
                        FormsLoggingService.Current.HandleError(context, ex);
                    }
                }
            }
        }

        public static void StartTrace()
        {
            _SetTrace();
            // Logged after _SetTrace returns whether or not it succeeded, because _SetTrace
            // handles its own exceptions.
            FormsLoggingService.Current.LogInfo("RA tracing thread started successfully.", "Routing engine onStart evt");
        }

        public static void StopTrace()
        {
            _SetTrace(true);
            FormsLoggingService.Current.LogInfo("RA tracing thread stopped successfully.", "Routing engine onStop evt");

        }

    }
}
