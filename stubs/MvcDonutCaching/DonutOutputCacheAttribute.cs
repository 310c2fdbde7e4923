// Stand-in for DevTrends.MvcDonutCaching.DonutOutputCacheAttribute (package MvcDonutCaching), which no package
// registry here serves: it caches an action's whole output in the server's cache for the duration its settings
// or its cache profile give, per controller, action, route values and the request parameters it varies by.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Web.Mvc;

namespace DevTrends.MvcDonutCaching
{
    /// <summary>
    /// Output cache of an MVC action: a cached output answers the request without running the action; otherwise
    /// the result's output is captured as it is written and kept for <see cref="Duration"/> seconds.
    /// </summary>
    public class DonutOutputCacheAttribute : ActionFilterAttribute, IExceptionFilter
    {
        private const string CallbackKey = "DevTrends.MvcDonutCaching.Callback";

        private class CachedOutput
        {
            public string Content;
            public string ContentType;
        }

        public DonutOutputCacheAttribute()
        {
            Duration = -1;
        }

        /// <summary>Seconds the output is kept; -1 takes it from the cache profile.</summary>
        public int Duration { get; set; }

        /// <summary>The request parameters the output varies by: "*" all, "none" none, or names separated by ';'.</summary>
        public string VaryByParam { get; set; }

        /// <summary>The name of a profile in system.web/caching/outputCacheSettings that gives the settings.</summary>
        public string CacheProfile { get; set; }

        /// <summary>Whether the output must not be stored.</summary>
        public bool NoStore { get; set; }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            int duration = Duration;
            string varyByParam = VaryByParam;
            bool enabled = !NoStore;
            if (!String.IsNullOrEmpty(CacheProfile))
            {
                var section = (OutputCacheSettingsSection)WebConfigurationManager.GetSection("system.web/caching/outputCacheSettings");
                OutputCacheProfile profile = section == null ? null : section.OutputCacheProfiles[CacheProfile];
                if (profile == null)
                {
                    throw new HttpException(String.Format(CultureInfo.InvariantCulture, "The cache profile '{0}' was not found.", CacheProfile));
                }
                duration = duration > 0 ? duration : profile.Duration;
                varyByParam = varyByParam ?? profile.VaryByParam;
                enabled = enabled && profile.Enabled && !profile.NoStore;
            }
            if (!enabled || duration <= 0)
            {
                return;
            }

            HttpContextBase httpContext = filterContext.HttpContext;
            string key = CacheKey(filterContext, varyByParam);
            var cached = HttpRuntime.Cache[key] as CachedOutput;
            if (cached != null)
            {
                filterContext.Result = new ContentResult { Content = cached.Content, ContentType = cached.ContentType };
                return;
            }

            TextWriter original = httpContext.Response.Output;
            var capture = new StringWriter(CultureInfo.InvariantCulture);
            httpContext.Response.Output = capture;
            httpContext.Items[CallbackKey] = new Action<bool>(hasErrors =>
            {
                httpContext.Response.Output = original;
                string content = capture.ToString();
                if (!hasErrors && httpContext.Response.StatusCode == 200)
                {
                    HttpRuntime.Cache.Insert(key, new CachedOutput { Content = content, ContentType = httpContext.Response.ContentType },
                        null, DateTime.UtcNow.AddSeconds(duration), Cache.NoSlidingExpiration);
                }
                original.Write(content);
            });
        }

        public override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            Complete(filterContext.HttpContext, filterContext.Exception != null);
        }

        public void OnException(ExceptionContext filterContext)
        {
            Complete(filterContext.HttpContext, true);
        }

        /// <summary>Restores the response's writer, keeps the captured output and writes it to the response.</summary>
        private static void Complete(HttpContextBase httpContext, bool hasErrors)
        {
            var callback = httpContext.Items[CallbackKey] as Action<bool>;
            if (callback != null)
            {
                httpContext.Items.Remove(CallbackKey);
                callback(hasErrors);
            }
        }

        /// <summary>The key of an output: controller, action, route values and the parameters varied by.</summary>
        private static string CacheKey(ActionExecutingContext filterContext, string varyByParam)
        {
            var key = new StringBuilder("DonutOutputCache:");
            key.Append(filterContext.ActionDescriptor.ControllerDescriptor.ControllerName).Append('/')
                .Append(filterContext.ActionDescriptor.ActionName);
            foreach (var value in filterContext.RouteData.Values.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase))
            {
                key.Append('#').Append(value.Key).Append('=').Append(value.Value);
            }
            if (!String.IsNullOrEmpty(varyByParam) && !varyByParam.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                HttpRequestBase request = filterContext.HttpContext.Request;
                var parameters = new NameValueCollection(request.QueryString);
                if (request.HttpMethod == "POST")
                {
                    parameters.Add(request.Form);
                }
                var names = varyByParam == "*"
                    ? parameters.AllKeys.Where(k => k != null)
                    : varyByParam.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim());
                foreach (string name in names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    key.Append('#').Append(name).Append('=').Append(parameters[name]);
                }
            }
            return key.ToString().ToLowerInvariant();
        }
    }
}
