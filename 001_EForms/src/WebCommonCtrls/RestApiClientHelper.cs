using System;
using System.Net;
using System.Text;
using System.Web;

namespace WebCommonCtrls
{
    /// <summary>Calls the application's REST API from the server, as a page embeds what an API answers.</summary>
    public static class RestApiClientHelper
    {
        /// <summary>
        /// The body of the GET answer of <paramref name="url"/>; a URL relative to the application (as "api/...") is
        /// resolved against the current request, whose cookies (the signed-in session) go along.
        /// </summary>
        public static string Get(string url)
        {
            var context = HttpContext.Current;
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) || target.IsFile)
            {
                string path = url.StartsWith("/") ? url : VirtualPathUtility.ToAbsolute(url.StartsWith("~") ? url : "~/" + url);
                target = new Uri(context.Request.Url, path);
            }
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (context != null && context.Request.Headers["Cookie"] != null)
                {
                    client.Headers[HttpRequestHeader.Cookie] = context.Request.Headers["Cookie"];
                }
                return client.DownloadString(target);
            }
        }
    }
}
