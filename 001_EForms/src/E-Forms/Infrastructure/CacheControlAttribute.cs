/*
 * An MVC action filter that, after the decorated action runs, sets the given cacheability and
 * tells browsers and the server not to keep or reuse the response.
 */
using System.Web;
using System.Web.Mvc;

namespace E_Forms.Infrastructure
{
    public class CacheControlAttribute : ActionFilterAttribute
    {
        private readonly HttpCacheability _cacheablitity;

        public CacheControlAttribute(HttpCacheability cacheability)
        {
            _cacheablitity = cacheability;
        }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var cache = filterContext.HttpContext.Response.Cache;
            cache.SetCacheability(this._cacheablitity);
            // Expiring at the current time makes the response stale as soon as it is sent.
            cache.SetExpires(System.DateTime.Now);
            cache.SetAllowResponseInBrowserHistory(false);
            cache.SetNoServerCaching();
            cache.SetNoStore();
        }
    }
}
