/*
 * Registers the application's routes in a new table and matches fake requests against them. The
 * fake requests give only a path, an HTTP method and a signed-out state. Each test checks the
 * controller, action and values that are picked, or null when no route matches.
 */
using System.Web;
using System.Web.Routing;
using E_Forms;
using Xunit;

namespace Tests
{
    /// <summary>The web application's routes, as MVC matches an incoming request against them.</summary>
    public class RouteConfigTests
    {
        private class Request : HttpRequestBase
        {
            private readonly string path, method;
            public Request(string path, string method) { this.path = path; this.method = method; }
            /// <summary>
            /// Routing reads the app-relative path in "~/..." form, and PathInfo is empty.
            /// </summary>
            public override string AppRelativeCurrentExecutionFilePath => "~/" + path;
            public override string PathInfo => "";
            public override string HttpMethod => method;
            /// <summary>
            /// The request is always signed out, so routes that depend on sign-in see an anonymous
            /// user.
            /// </summary>
            public override bool IsAuthenticated => false;
        }

        private class Context : HttpContextBase
        {
            private readonly HttpRequestBase request;
            public Context(string path, string method) { request = new Request(path, method); }
            public override HttpRequestBase Request => request;
        }

        private static RouteData Match(string path, string method = "GET")
        {
            var routes = new RouteCollection();
            RouteConfig.RegisterRoutes(routes);
            // A new table is built for each match, and GetRouteData returns null when no route
            // matches.
            return routes.GetRouteData(new Context(path, method));
        }

        [Fact]
        public void TriggerFormRouteTakesNumericProcessIdsOnly()
        {
            RouteData data = Match("form/new/12/34");
            Assert.Equal("Form", data.Values["controller"]);
            Assert.Equal("TriggerForm", data.Values["action"]);
            Assert.Equal("12", data.Values["bpId"]);
            Assert.Equal("34", data.Values["instanceId"]);

            // The null-conditional operator allows the non-numeric id either to match no route or
            // to match a different action.
            Assert.NotEqual("TriggerForm", Match("form/new/abc/34")?.Values["action"]);
        }

        [Fact]
        public void LoginGoesToLoginWhenTheUserIsNotSignedIn()
        {
            Assert.Equal("Login", Match("account/login").Values["action"]);
        }

        [Fact]
        public void DefaultRouteTakesControllerAndActionWithAnOptionalPage()
        {
            RouteData data = Match("Home/Tasks");
            Assert.Equal("Home", data.Values["controller"]);
            Assert.Equal("Tasks", data.Values["action"]);
            // The third segment becomes the optional page value.
            Assert.Equal("3", Match("Home/Tasks/3").Values["page"]);
            // A path starting with api matches no route in this table.
            Assert.Null(Match("api/Tasks"));
        }

        [Fact]
        public void LandingPageAnswersGetOnly()
        {
            Assert.Equal("GetLandingPage", Match("form/Landing").Values["action"]);
            // A POST to the same path must match no route or a different action.
            Assert.NotEqual("GetLandingPage", Match("form/Landing", "POST")?.Values["action"]);
        }
    }
}
