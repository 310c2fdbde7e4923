using System.Web;
using System.Web.Routing;

namespace E_Forms
{
    /// <summary>
    /// Route constraint that matches only when the request's user is signed in.
    /// </summary>
    public class AuthenticatedConstraint : IRouteConstraint
    {
        public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
        {
            return httpContext.Request.IsAuthenticated;
        }
    }
}
