using System.Net.Http;
using System.Web.Http;

namespace E_Forms.WebApi.InternalObjects
{
    /// <summary>
    /// Sends the requests of a batch (BatchController) through the Web API's own server: the same routes, message
    /// handlers and filters as a request from outside, without leaving the process.
    /// </summary>
    public static class BatchApiHandler
    {
        private static HttpMessageInvoker _Server;

        public static HttpMessageInvoker Server
        {
            get
            {
                return _Server ?? (_Server = new HttpMessageInvoker(GlobalConfiguration.DefaultServer, false));
            }
        }
    }
}
