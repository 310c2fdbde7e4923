using System.IO;
using System.Security.Principal;
using System.Web;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;

namespace Tests
{
    /// <summary>
    /// A request of the web application on the test's thread, signed in as <c>identity</c> (or anonymous), with the
    /// application context the request works in. The context's database is opened before the request starts: once a
    /// request is current, System.Web's configuration no longer reads the tests' App.config.
    /// </summary>
    internal static class WebRequest
    {
        internal static HttpContext Begin(IIdentity identity, string url = "http://localhost/", string query = "")
        {
            HttpContext.Current = null;
            var app = new FormsAppContext();
            app.GetPersistenceContext().cf_users.Local.Clear();
            var http = new HttpContext(new HttpRequest("", url, query), new HttpResponse(TextWriter.Null));
            http.User = new GenericPrincipal(identity ?? new ObnevioIdentity(null, null, null), new string[0]);
            http.Items["E_Forms.Infrastructure.FormsAppContext"] = app;
            HttpContext.Current = http;
            return http;
        }
    }
}
