/*
 * Tests the Web API that the web application registers, in two ways. The first builds an in-memory
 * server from the configuration `MvcApplication.RegisterWebApi` fills. It sends GET requests
 * through it to check that a known version route answers with JSON and that an unknown version
 * gives 404. The second calls the anti-forgery filter's `OnAuthorization` directly on hand-built
 * action contexts. It then reads the response each context is left with.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using E_Forms;
using E_Forms.Infrastructure;
using Xunit;

namespace Tests
{
    /// <summary>The Web API as the web application registers it: version routes, the version's controller, the anti-forgery filter.</summary>
    public class WebApiTests
    {
        [Fact]
        public async Task HelperOfTheUrlsVersionAnswersAndAnUnknownVersionIsNotFound()
        {
            var config = new HttpConfiguration();
            MvcApplication.RegisterWebApi(config);
            // Runs the configuration's initializer, so the routes and services registered above
            // are in place before the first request.
            config.EnsureInitialized();
            // With `HttpServer` as the handler, requests run through the Web API pipeline in
            // memory. The host in each URL only feeds routing.
            using (var client = new HttpClient(new HttpServer(config)))
            {
                HttpResponseMessage helper = await client.GetAsync("http://localhost/webapi/v2/helper");
                Assert.Equal(HttpStatusCode.OK, helper.StatusCode);
                // Only the start of the body is checked: a JSON object whose first property,
                // `Api`, is itself an object.
                Assert.StartsWith("{\"Api\":{", await helper.Content.ReadAsStringAsync());
                HttpResponseMessage unknown = await client.GetAsync("http://localhost/webapi/v3/helper");
                Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            }
        }

        [Fact]
        public void PostWithoutAntiForgeryTokenIsRefusedUnlessItsControllerIsExcluded()
        {
            // The filter runs outside any host, so a current `HttpContext` for the same URL is set
            // by hand.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/webapi/v1/helper", ""), new HttpResponse(new StringWriter()));
            var controller = new HttpControllerDescriptor(new HttpConfiguration(), "Helper", typeof(E_Forms.WebApi.Version1.Controllers.HelperController));
            // Builds a context for the helper controller's `Get` action. Only the HTTP method
            // varies between calls.
            HttpActionContext Call(HttpMethod method) => new HttpActionContext(
                new HttpControllerContext { ControllerDescriptor = controller, Request = new HttpRequestMessage(method, "http://localhost/webapi/v1/helper") },
                new ReflectedHttpActionDescriptor(controller, controller.ControllerType.GetMethod("Get")));

            // `excluded` is also a POST, so it differs from `post` only in the exclusion list the
            // filter gets.
            HttpActionContext post = Call(HttpMethod.Post), get = Call(HttpMethod.Get), excluded = Call(HttpMethod.Post);
            new WebApiValidateAntiForgeryTokenAttribute(new List<System.Type>()).OnAuthorization(post);
            new WebApiValidateAntiForgeryTokenAttribute(new List<System.Type>()).OnAuthorization(get);
            new WebApiValidateAntiForgeryTokenAttribute(new List<System.Type> { controller.ControllerType }).OnAuthorization(excluded);

            // The filter refuses by setting `Response`. A null `Response` means the call was let
            // through.
            Assert.Equal(HttpStatusCode.Forbidden, post.Response.StatusCode);
            Assert.Null(get.Response);
            Assert.Null(excluded.Response);
        }
    }
}
