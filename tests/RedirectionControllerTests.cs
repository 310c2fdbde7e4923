/*
 * Runs RedirectionController through the application's real route table and MVC's action lookup,
 * then checks the URL it redirects to. The route data picks the action name. Model binding is not
 * run, so the action's parameters are passed in by hand from the query values.
 */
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
        [Fact]
        public void RedirectSendsTheBrowserToTheNamedControllerAndAction()
        {
            var routes = new RouteCollection();
            RouteConfig.RegisterRoutes(routes);
            var query = new NameValueCollection { { "newcontroller", "Home" }, { "newaction", "Tasks" } };
            // The trailing "1" is an extra path segment, and routing must still pick the
            // Redirection controller.
            var httpContext = new RoutedContext(new RoutedRequest("Redirection/Redirect/1", query));
            RouteData routeData = routes.GetRouteData(httpContext);
            Assert.Equal("Redirection", routeData.Values["controller"]);

            var requestContext = new RequestContext(httpContext, routeData);
            // The UrlHelper uses the same request context and the registered routes, so the
            // controller can build "/Home/Tasks" from the route table.
            var controller = new RedirectionController { Url = new UrlHelper(requestContext, routes) };
            controller.ControllerContext = new ControllerContext(requestContext, controller);

            var action = new ReflectedControllerDescriptor(typeof(RedirectionController))
                .FindAction(controller.ControllerContext, (string)routeData.Values["action"]);
            var parameters = new System.Collections.Generic.Dictionary<string, object>
            {
                { "newcontroller", query["newcontroller"] }, { "newaction", query["newaction"] }
            };
            // Assert.IsType requires the exact RedirectResult type, so a subclass would fail.
            var result = Assert.IsType<RedirectResult>(action.Execute(controller.ControllerContext, parameters));
            Assert.Equal("/Home/Tasks", result.Url);
        }
    }
}
