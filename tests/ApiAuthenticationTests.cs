/*
 * Signs an API client in to the Web API in process: the test makes a user, generates a basic-auth
 * access id and key for it through the service, and activates that key. Requests go through an
 * HttpServer over the app's own Web API registration, with no network. A wrong key must get 401.
 * Four right-key calls must succeed and leave three basic API sessions for the user. An OAuth
 * session made for the same user must then let a call in by its auth code.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using E_Forms;
using E_Forms.WebApi.InternalObjects;
using E_Forms.WebApi.Version1.DataContracts;
using E_Forms.WebApi.Version1.QueryServices;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>An API client signing in to the Web API with a basic-auth access id and key that its user generated, or an OAuth token.</summary>
    public class ApiAuthenticationTests
    {
        [Fact]
        public async Task TheGeneratedAndActivatedKeySignsTheCallInAndAWrongKeyIsRefused()
        {
            var app = new TestAppContext();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var user = new cf_users { username = "api" + tag, sid = "S-1-5-" + tag, is_activated = 1 };
            app.GetPersistenceContext().cf_users.Add(user);
            // Saved first so the user has its user_id before a key is generated for it.
            app.GetPersistenceContext().SaveChanges();
            var services = new BasicAuthenServices();
            BasicAuthenDC generated = services.GenerateAndPost(new WebApiContext(app), user.user_id);
            // The update marks the generated key active by its id, before any call uses it.
            services.Update(new WebApiContext(app), user.user_id, generated.ID.Value, new BasicAuthenDC { IsActive = true });

            var config = new HttpConfiguration();
            MvcApplication.RegisterWebApi(config);
            // EnsureInitialized completes the configuration before the in-process server handles
            // its first request.
            config.EnsureInitialized();
            using (var client = new HttpClient(new HttpServer(config)))
            {
                // The Basic header is the UTF-8 bytes of "AccessId:key" in base64; for access id
                // "a1" and key "k" that is the base64 of "a1:k".
                Task<HttpResponseMessage> Submissions(string key) => client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://localhost/webapi/v1/submission")
                {
                    Headers = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(generated.AccessId + ":" + key))) }
                });

                HttpResponseMessage refused = await Submissions("wrong");
                Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
                // The test expects exactly one header of this name on the refusal, with the value
                // "Basic".
                Assert.Equal("Basic", refused.Headers.GetValues("WWW-Authorization").Single());

                for (int call = 0; call < 4; call++)
                {
                    Assert.Equal(HttpStatusCode.OK, (await Submissions(generated.Key)).StatusCode);
                }
                // ToList loads the sessions with their cf_sessions first, so the count and its
                // filter run in memory; four calls above, three counted here.
                Assert.Equal(3, new TestAppContext().GetPersistenceContext().cf_api_session.Include("cf_sessions").ToList()
                    .Count(s => s.api_type == ApiType.Basic && s.cf_sessions.user_id == user.user_id)); // the oldest ended

                // An OAuth sign-in's token (the API session that the sign-in page makes, as FormsSessionManager.CreateApiSession does)
                var session = cf_sessions.CreateNewSession(app);
                session.auth_code = Guid.NewGuid();
                session.user_id = user.user_id;
                // The session with its auth code and user is committed before an API session is
                // assigned to it.
                app.Commit();
                new OauthAuthentication(session.auth_code.ToString()).AssignApiSession(session);
                // The API session is committed through the app's current context, so the request
                // below finds it.
                E_Forms.Infrastructure.FormsAppContext.Current.Commit();
                var oauthCall = new HttpRequestMessage(HttpMethod.Get, "http://localhost/webapi/v1/submission") { Headers = { Authorization = new AuthenticationHeaderValue("Oauth", session.auth_code.ToString()) } };
                // The "Oauth" scheme carries the session's auth code as the token.
                Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(oauthCall)).StatusCode);
            }
        }
    }
}
