using System.Collections.Specialized;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms;
using E_Forms.Controllers;
using Xunit;

namespace Tests
{
    /// <summary>The redirection page for retired addresses, called as MVC routing calls it.</summary>
    public class RedirectionControllerTests
    {
        private class Request : HttpRequestBase
        {
            private readonly string path;
            private readonly NameValueCollection query;
            public Request(string path, NameValueCollection query) { this.path = path; this.query = query; }
            public override string AppRelativeCurrentExecutionFilePath => "~/" + path;
            public override string PathInfo => "";
            public override string HttpMethod => "GET";
            public override string ApplicationPath => "/";
            public override NameValueCollection QueryString => query;
            public override NameValueCollection ServerVariables => new NameValueCollection();
        }

        private class Response : HttpResponseBase
        {
            public override string ApplyAppPathModifier(string virtualPath) => virtualPath;
        }

        private class Context : HttpContextBase
        {
            private readonly HttpRequestBase request;
            private readonly HttpResponseBase response = new Response();
            public Context(HttpRequestBase request) { this.request = request; }
            public override HttpRequestBase Request => request;
            public override HttpResponseBase Response => response;
            public override object GetService(System.Type serviceType) => null;
            public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
        }

        [Fact]
        public void RedirectSendsTheBrowserToTheNamedControllerAndAction()
        {
            var routes = new RouteCollection();
            RouteConfig.RegisterRoutes(routes);
            var query = new NameValueCollection { { "newcontroller", "Home" }, { "newaction", "Tasks" } };
            var httpContext = new Context(new Request("Redirection/Redirect/1", query));
            RouteData routeData = routes.GetRouteData(httpContext);
            Assert.Equal("Redirection", routeData.Values["controller"]);

            var requestContext = new RequestContext(httpContext, routeData);
            var controller = new RedirectionController { Url = new UrlHelper(requestContext, routes) };
            controller.ControllerContext = new ControllerContext(requestContext, controller);

            var action = new ReflectedControllerDescriptor(typeof(RedirectionController))
                .FindAction(controller.ControllerContext, (string)routeData.Values["action"]);
            var parameters = new System.Collections.Generic.Dictionary<string, object>
            {
                { "newcontroller", query["newcontroller"] }, { "newaction", query["newaction"] }
            };
            var result = Assert.IsType<RedirectResult>(action.Execute(controller.ControllerContext, parameters));
            Assert.Equal("/Home/Tasks", result.Url);
        }
    }
}
