/*
 * Checks that a sign-out notification posted to the Web API's lfdsnotification route deletes the
 * sessions of the user whose lfds_sid it names, but only when the request comes from the address
 * stored as the LFDSServer option. The test seeds one user and one session, then sets the option
 * to 127.0.0.1. Requests go through an in-memory HttpServer built with the application's own Web
 * API registration, so no network is involved.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using E_Forms;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The directory server's notifications as the Web API receives them (LfdsNotificationController).</summary>
    public class LfdsNotificationTests
    {
        [Fact]
        public async Task ASignOutFromTheDirectoryServerEndsTheAccountsSessionsAndOtherCallersAreRefused()
        {
            var app = new TestAppContext();
            var db = app.GetPersistenceContext();
            // An eight-character random tag keeps the username, SID and LFDS SID unique, so
            // repeated runs against the same database do not collide with earlier rows.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var user = new cf_users { username = "lfds" + tag, sid = "S-1-5-" + tag, lfds_sid = "LFDS-" + tag, is_activated = 1 };
            db.cf_users.Add(user);
            db.SaveChanges();
            var authCode = Guid.NewGuid();
            db.cf_sessions.Add(new cf_sessions { auth_code = authCode, user_id = user.user_id, last_active = DateTime.UtcNow, machine = "m" });
            db.SaveChanges();
            new OptionRepository(app).SetFormsOptions(OptionKeys.LFDSServer, "127.0.0.1");

            var config = new HttpConfiguration();
            MvcApplication.RegisterWebApi(config);
            config.EnsureInitialized();
            using (var client = new HttpClient(new HttpServer(config)))
            {
                // The caller's address is set through RemoteEndpointMessageProperty in the request
                // properties, and both calls send the same body, so only the source address
                // differs between them.
                Task<HttpResponseMessage> Notify(string ip) => client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://localhost/webapi/v1/lfdsnotification")
                {
                    Content = new StringContent("{\"EventType\":\"SignOut\",\"Sid\":\"LFDS-" + tag + "\"}", Encoding.UTF8, "application/json"),
                    Properties = { { RemoteEndpointMessageProperty.Name, new RemoteEndpointMessageProperty(ip, 4000) } }
                });

                Assert.Equal(HttpStatusCode.Forbidden, (await Notify("10.1.2.3")).StatusCode);
                // A fresh context is used so the check reads the database rather than entities
                // already tracked by db.
                Assert.True(new TestAppContext().GetPersistenceContext().cf_sessions.Any(s => s.auth_code == authCode));

                Assert.True((await Notify("127.0.0.1")).IsSuccessStatusCode);
                Assert.False(new TestAppContext().GetPersistenceContext().cf_sessions.Any(s => s.auth_code == authCode));
            }
        }
    }
}
