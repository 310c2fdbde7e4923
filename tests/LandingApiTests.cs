/*
 * Runs the app's Web API registration in memory and lists the landing pages as two users. A plain
 * user gets 401 Unauthorized. A system administrator gets 200 with the pages sorted by name and
 * each friendly name under "friendlyName" in the JSON.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using E_Forms;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The landing pages' Web API (E_Forms.WebApi.Version1.Controllers.LandingController) as the web application registers it.</summary>
    public class LandingApiTests : QueryServicesTestBase
    {
        private static HttpResponseMessage Get(string url)
        {
            // Each call builds a new configuration from MvcApplication.RegisterWebApi and serves
            // it through an in-memory HttpServer, so no network or web host is used.
            var config = new HttpConfiguration();
            MvcApplication.RegisterWebApi(config);
            config.EnsureInitialized();
            using (var client = new HttpClient(new HttpServer(config)))
            {
                // Result blocks until the response arrives, and the client is disposed after that.
                return client.GetAsync(url).Result;
            }
        }

        [Fact]
        public void ASystemAdministratorListsTheLandingPagesAndAUserIsRefused()
        {
            cf_users admin = User("admin", "system administrator", "s"), user = User("plain", "user", "u");
            app.GetPersistenceContext().landing.Add(new landing { name = "B landing " + tag, friendly_name = "b" + tag, json_data = "{\"type\":2}" });
            app.GetPersistenceContext().landing.Add(new landing { name = "A landing " + tag, friendly_name = "a" + tag, json_data = "{\"type\":3}" });
            app.GetPersistenceContext().SaveChanges();

            // The principal of a request begun for the plain user becomes the thread principal
            // before the call.
            System.Threading.Thread.CurrentPrincipal = WebRequest.Begin(new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id)).User;
            Assert.Equal(HttpStatusCode.Unauthorized, Get("http://localhost/webapi/v1/landing").StatusCode);

            System.Threading.Thread.CurrentPrincipal = WebRequest.Begin(new ObnevioIdentity(admin.username, "code", admin.sid, tenant.tenant_id, admin.user_id)).User;
            HttpResponseMessage listed = Get("http://localhost/webapi/v1/landing?sort=name_asc");
            string json = listed.Content.ReadAsStringAsync().Result;
            Assert.Equal(HttpStatusCode.OK, listed.StatusCode);
            // A was added after B, so A coming first in the JSON shows that sort=name_asc was
            // applied.
            Assert.True(json.IndexOf("A landing " + tag) < json.IndexOf("B landing " + tag), json);
            Assert.Contains("\"friendlyName\":\"a" + tag + "\"", json);
        }
    }
}
