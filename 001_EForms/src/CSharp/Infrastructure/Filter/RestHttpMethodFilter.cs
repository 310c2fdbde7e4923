using System.Web.Mvc;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Determines the method name and sets httpMethod parameter in action context
    /// </summary>
    public class RestHttpMethodFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var method = filterContext.HttpContext.Request.HttpMethod;
            // Actions that declare a parameter named httpMethod receive the raw request verb, such
            // as "GET", replacing any model-bound value.
            filterContext.ActionParameters["httpMethod"] = method;
            base.OnActionExecuting(filterContext);
        }
    }
}
