using System;
using System.Web;

namespace WebCommonCtrls.HtmlTraffic
{
    /// <summary>HTTP caching of the current response (resources whose URL changes with their content, as thumbnails with a cache key).</summary>
    public static class CacheUtility
    {
        /// <summary>Lets browsers and proxies keep the current response for <paramref name="duration"/>.</summary>
        public static void Cache(TimeSpan duration)
        {
            HttpCachePolicy cache = HttpContext.Current.Response.Cache;
            cache.SetCacheability(HttpCacheability.Public);
            cache.SetMaxAge(duration);
            cache.SetExpires(DateTime.UtcNow.Add(duration));
        }
    }
}
