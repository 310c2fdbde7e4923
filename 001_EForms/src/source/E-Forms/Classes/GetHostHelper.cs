/*
 * Works out the application's base URL and the client IP from a Web Forms HttpRequest, an
 * HttpRequestBase or an HttpRequestMessage. All three GetHost overloads reduce to the private
 * GetHost(Uri, appPath), which joins scheme, host, an optional port and the application path.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web;

namespace QuaraZo.CommonUtils
{
    public partial class GetHostHelper
    {
        public static string GetHost(HttpRequestBase request)
        {
            Uri requestUrl = request.Url;
            string applicationPath = request.ApplicationPath;
            return GetHost(requestUrl, applicationPath);
        }

        public static string GetHost(HttpRequest request)
        {
            Uri requestUrl = request.Url;
            string applicationPath = request.ApplicationPath;
            return GetHost(requestUrl, applicationPath);
        }

        public static string GetHost(HttpRequestMessage request)
        {
            Uri requestUrl = request.RequestUri;
            // HttpRequestMessage exposes no application path, so this overload's result never
            // includes a virtual directory.
            string applicationPath = null;
            return GetHost(requestUrl, applicationPath);
        }

        static string GetHost(Uri url, string appPath)
        {
            if (appPath == @"/")
            {
                appPath = String.Empty;
            }
            String retValue = url.Scheme + Uri.SchemeDelimiter + url.Host;
            // Ports 80 and 443 are left out whatever the scheme, so an http URL on port 443 also
            // loses its port.
            if (url.Port != 80 && url.Port != 443)
            {
                retValue += ":" + url.Port;
            }
            retValue += appPath;
            return retValue;
        }

        public static string GetIp(HttpRequestBase request)
        {
            string IPAddress = "";

            if (String.IsNullOrEmpty(request.ServerVariables["HTTP_X_FORWARDED_FOR"]))
            {
                IPAddress = request.ServerVariables["REMOTE_ADDR"];
            }
            else
            {
                IPAddress = request.ServerVariables["HTTP_X_FORWARDED_FOR"].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            }
            // The IPv6 loopback address is rewritten to its IPv4 form, so local requests report a
            // single address.
            if (IPAddress == "::1")
            {
                IPAddress = "127.0.0.1";
            }

            return IPAddress;
        }

        /// <summary>
        /// Follows the same rules as the HttpRequestBase overload, for Web Forms requests.
        /// </summary>
        public static string GetIp(HttpRequest request)
        {
            string IPAddress;

            if (String.IsNullOrEmpty(request.ServerVariables["HTTP_X_FORWARDED_FOR"]))
            {
                IPAddress = request.ServerVariables["REMOTE_ADDR"];
            }
            else
            {
                IPAddress = request.ServerVariables["HTTP_X_FORWARDED_FOR"].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            }

            if (IPAddress == "::1")
            {
                IPAddress = "127.0.0.1";
            }

            return IPAddress;
        }
    }
}
