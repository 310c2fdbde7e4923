using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace Tests
{
    /// <summary>
    /// A request as the web host hands one to ASP.NET (its page, query and posted body; the response goes to <c>output</c>),
    /// for code that reads System.Web's configuration while the request is current. <see cref="Run"/> runs a test inside the
    /// application at "/" (the tests' folder) and then sets it back.
    /// </summary>
    internal class HostedRequest : SimpleWorkerRequest
    {
        private readonly byte[] _Body;
        private readonly string _ContentType;

        /// <summary>
        /// The application is at "/" and maps to the tests' folder, so virtual paths resolve there.
        /// </summary>
        public HostedRequest(string page, string query, TextWriter output, string contentType = null, byte[] body = null)
            : base("/", AppDomain.CurrentDomain.BaseDirectory, page, query, output)
        {
            _ContentType = contentType;
            _Body = body;
        }

        /// <summary>
        /// A request with a body is a POST; one without is a GET.
        /// </summary>
        public override string GetHttpVerbName() { return _Body == null ? "GET" : "POST"; }
        public override byte[] GetPreloadedEntityBody() { return _Body; }
        /// <summary>
        /// The whole body is preloaded, so ASP.NET never asks for more of it.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        /// <summary>
        /// The leading '/' is trimmed, as Path.Combine returns a rooted second path unchanged;
        /// "/a/b" gives "&lt;base&gt;\a/b".
        /// </summary>
        public override string MapPath(string path) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('/')); }

        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentType) return _ContentType;
            // Content-Length follows the body; without a body there is no such header.
            if (index == HeaderContentLength) return _Body == null ? null : _Body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }

        internal static void Run(Action test)
        {
            // The domain's present values are kept (null if unset), so the finally can put them
            // back.
            object vpath = AppDomain.CurrentDomain.GetData(".appVPath"), ppath = AppDomain.CurrentDomain.GetData(".appPath");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                test();
            }
            finally
            {
                // The current request is dropped before the paths are restored, so nothing still
                // uses it.
                HttpContext.Current = null;
                AppDomain.CurrentDomain.SetData(".appVPath", vpath);
                AppDomain.CurrentDomain.SetData(".appPath", ppath);
            }
        }
    }
}
