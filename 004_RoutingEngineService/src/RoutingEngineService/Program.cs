using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The routing engine service's start: opens the WCF service hosts that this part defines (their
    /// endpoints are on localhost in App.config) and runs until Enter, Ctrl+C or the end of its input.
    /// </summary>
    public static class Program
    {
        /// <summary>The WCF services the routing engine hosts.</summary>
        private static readonly Type[] WcfServices = { };

        public static int Main(string[] args)
        {
            var hosts = new List<ServiceHost>();
            foreach (Type service in WcfServices)
            {
                var host = new ServiceHost(service);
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
            Console.WriteLine("Routing engine service stopped.");
            return 0;
        }
    }
}
