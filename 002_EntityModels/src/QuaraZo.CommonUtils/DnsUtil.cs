using System.Net;

namespace QuaraZo.CommonUtils
{
    /// <summary>Names of this machine on the network.</summary>
    public static class DnsUtil
    {
        /// <summary>The fully qualified domain name of this machine (its host name when DNS does not know it).</summary>
        public static string GetFQDN()
        {
            string host = Dns.GetHostName();
            try
            {
                return Dns.GetHostEntry(host).HostName;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return host;
            }
        }
    }
}
