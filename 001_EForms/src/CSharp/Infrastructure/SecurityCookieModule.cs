/*
 * Sets the SameSite mode on every response cookie at the end of each request, using a value read
 * from the options repository. Init hooks EndRequest, and OnEndRequest gets the setting from
 * GetSamesiteCookie. That method keeps it in the process-wide MemoryCache for one minute behind a
 * static lock, so the database is queried at most about once a minute per process. A blank setting
 * leaves cookies untouched.
 */
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using System;
using System.Runtime.Caching;
using System.Web;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Add security protection to cookies
    /// </summary>
    public class SecurityCookieModule : IHttpModule
    {
        private const string SECURITY_SAMESITE_CACHE_KEY = "SECURITY_COOKIE_SAMESITE";
        private static object updateLock = new object();

        /// <summary>
        /// Get the value for samesite from cache with a key of SECURITY_SAMESITE_CACHE_KEY. 
        /// If cache is empty, Retrieve it from database and put into cache with key of SECURITY_SAMESITE_CACHE_KEY and expiry of 1 min.
        /// </summary>
        /// <returns>
        /// value of SameSite cookie
        /// </returns>
        private string GetSamesiteCookie()
        {
            // This first read is done without the lock, so requests that find a cached value never
            // contend for it.
            object result = MemoryCache.Default[SECURITY_SAMESITE_CACHE_KEY];
            if (result != null)
            {
                return result as string;
            }
            lock (updateLock)
            {
                // Read again under the lock, so threads that were waiting while another thread
                // loaded the value reuse that value and skip the query.
                result = MemoryCache.Default[SECURITY_SAMESITE_CACHE_KEY];
                if (result == null)
                {
                    using (GeneralEntityContext context = new GeneralEntityContext())
                    using (OptionRepository repo = new OptionRepository(context))
                    {
                        // A missing option is cached as an empty string because MemoryCache cannot
                        // store null. Without this, every request would query the database again
                        // until an option is set.
                        result = repo.GetSameSiteCookie() ?? string.Empty;
                        MemoryCache.Default.Set(SECURITY_SAMESITE_CACHE_KEY, result, DateTimeOffset.Now.AddMinutes(1));
                    }
                }
            }
            return result as string;
        }

        private void OnEndRequest(object source, EventArgs e)
        {
            try
            {
                HttpContext ctx = ((HttpApplication)source).Context;
                string val = this.GetSamesiteCookie();

                // An empty or whitespace setting turns the feature off, and cookies keep whatever
                // SameSite value they already have.
                if (string.IsNullOrWhiteSpace(val))
                {
                    return;
                }
                var desiredMode = this.GetDesiredModeByString(val);

                var cookies = ctx?.Response?.Cookies;
                if (cookies != null)
                {
                    // The loop goes by index over Response.Cookies and only writes where the mode
                    // differs. For example, a cookie already at Lax is left as it is when the
                    // setting is "Lax".
                    for (int i = 0; i < cookies.Count; i++)
                    {
                        if (cookies[i].SameSite != desiredMode)
                        {
                            cookies[i].SameSite = desiredMode;
                        }
                    };
                }

            }
            catch (Exception ex)
            {
                // Any error, including a failed database read, is passed to the logging service
                // instead of being thrown, so the response still completes.
                FormsLoggingService.Current.HandleError(null, ex);
            }
        }

        private SameSiteMode GetDesiredModeByString(string val)
        {
            SameSiteMode result = SameSiteMode.None;
            // This overload matches enum names case-sensitively and also accepts numeric strings.
            // On a failed parse, TryParse resets result to the enum's default value, and the
            // return value is ignored.
            Enum.TryParse(val, out result);
            return result;
        }

        /// <summary>
        /// Module dispose
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Module Init
        /// </summary>
        /// <param name="application">Http Application</param>
        public void Init(HttpApplication application)
        {
            // EndRequest runs after the handler has added its cookies, so cookies set by any
            // action are covered.
            application.EndRequest += this.OnEndRequest;
        }
    }
}
