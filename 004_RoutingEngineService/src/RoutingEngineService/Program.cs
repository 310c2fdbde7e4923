using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.Threading;
using FormsModel.SharedContracts.Base;
using WebCommonCtrls;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The routing engine service's start: starts the routing throttler, the repository access tracing, the background jobs (timers, threads) that this part holds and the routing of the overflow submissions, opens
    /// the WCF service hosts that it defines (their endpoints are on localhost in App.config) and runs until Enter,
    /// Ctrl+C or the end of its input; then it closes the hosts and stops the jobs in reverse order.
    /// </summary>
    public static class Program
    {
        /// <summary>The WCF services the routing engine hosts.</summary>
        private static readonly Type[] WcfServices = { typeof(RoutingEngineService), typeof(AttachmentTransferService) };

        /// <summary>The jobs that start and stop themselves, in the order they start.</summary>
        private static IEnumerable<ISelfManagedService> SelfManagedServices()
        {
            yield return AttachmentMigration.Current;
            yield return LFDSParticipantSyncer.Current;
            yield return DataRetentionService.Current;
            yield return EmailApproval.Current;
            yield return AutoTriggerSyncer.Current;
            yield return RoutingAutoRetry.Current;
            yield return AggregatedEmailNotificationService.Current;
            yield return CachingService.Current;
            yield return Prediction.Current;
        }

        public static int Main(string[] args)
        {
            Logger.Initialize("Routing Engine Service", ConfigurationManager.AppSettings["LogLevel"]);
            RoutingEngineThrottler.StartDynamicThrottlingService();
            RepositoryTracingService.StartTrace();
            // the service tasks' services that the engine holds, by their definition's "__type"
            ServiceTask.ServiceTypes["saveToLF"] = typeof(SaveToObnevioService);
            object[] serviceArgs = args;
            var started = new List<ISelfManagedService>();
            foreach (ISelfManagedService job in SelfManagedServices())
            {
                try
                {
                    job.ServiceStart(serviceArgs);
                    started.Add(job);
                    Console.WriteLine("{0} started", job.GetType().Name);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} did not start: {1}", job.GetType().Name, ex.Message);
                }
            }

            EmailScheduledReportGenerator.StartEmailScheduledReportGenerator();
            EmailScheduledReportTrigger.StartEmailScheduledReportTrigger();
            // the routing requests the web application left on disk (overflow submissions) are routed again
            OverflowSubmissions.StartRoutingEngineOverflowService();
            string requestFolder = Path.GetDirectoryName(RoutingRequestToFile.GetRoutingErrorFilePath("_", true));
            foreach (string requestFile in Directory.GetFiles(requestFolder, "*.xml"))
            {
                OverflowSubmissions.AddToDoSubmissions(Path.GetFileNameWithoutExtension(requestFile));
            }

            var hosts = new List<ServiceHost>();
            foreach (Type service in WcfServices)
            {
                var host = new ServiceHost(service);
                if (service.IsDefined(typeof(RoutingEngineAppContextBehaviorAttribute), false))
                {
                    foreach (var endpoint in host.Description.Endpoints)
                    {
                        endpoint.Behaviors.Add(new RoutingEngineAppContextEndpointBehavior());
                    }
                }
                host.Open();
                hosts.Add(host);
                foreach (var endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine("{0} listens on {1}", service.Name, endpoint.Address);
                }
            }
            Console.WriteLine("Routing engine service started; press Enter or Ctrl+C to stop.");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { Console.In.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            hosts.ForEach(host => host.Close());
            OverflowSubmissions.StopRoutingEngineOverflowService();
            EmailScheduledReportTrigger.StopEmailScheduledReportTrigger();
            EmailScheduledReportGenerator.StopEmailScheduledReportGenerator();
            started.Reverse();
            foreach (ISelfManagedService job in started)
            {
                try
                {
                    job.ServiceStop();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} did not stop cleanly: {1}", job.GetType().Name, ex.Message);
                }
            }
            RepositoryTracingService.StopTrace();
            RoutingEngineThrottler.StopDynamicThrottlingService();
            Console.WriteLine("Routing engine service stopped.");
            return 0;
        }
    }
}
