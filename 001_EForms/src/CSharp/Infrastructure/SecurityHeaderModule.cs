/*
 * Writes configurable security response headers and removes the Server header just before headers
 * go out. Init subscribes to PreSendRequestHeaders. The handler loads a SecurityHeaders snapshot
 * through GetSecurityHeaderValue, which reads the five header options from the repository and
 * caches the snapshot in MemoryCache for one minute. The load uses the same lock-and-recheck
 * pattern as the SameSite cookie setting. A header whose option is blank is not written, so
 * headers can be switched off in the database without a code change.
 */
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using System;
using System.Runtime.Caching;
using System.Web;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Security Header to be set in each HTML response to remediate AppScan security issue
    /// </summary>
    internal class SecurityHeaders
    {
        /// <summary>
        /// Each property holds one header value read from the options repository, with null stored
        /// as an empty string. Any blank value makes AddHeaderIfValid skip that header.
        /// </summary>
        public string XFrameOptions { get; set; }
        public string StrictTransportSecurity { get; set; }
        public string ContentSecurityPolicy { get; set; }
        public string XXssProtection { get; set; }
        public string XContentTypeOptions { get; set; }
    }

    /// <summary>
    /// Security Headers for security protection
    /// </summary>
    public class SecurityHeaderModule : IHttpModule
    {
        /// <summary>
        /// Header names listed here are removed from every response. Adding a name to this array is
        /// enough to strip another header.
        /// </summary>
        private static readonly string[] UnwantedHeaders = { "Server" };
        private const string SECURITY_HTTP_HEADERS_CACHE_KEY = "SECURITY_HTTP_HEADERS";
        private static object updateLock = new object();

        /// <summary>
        /// Module dispose
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Module Init
        /// </summary>
        /// <param name="context">Http Application</param>
        public void Init(HttpApplication context)
        {
            // PreSendRequestHeaders fires just before the headers are sent, so changes made here
            // come after any headers set by handlers or other modules.
            context.PreSendRequestHeaders += this.OnPreSendRequestHeaders;
        }

        /// <summary>
        /// Get the value for security header from cache with a key of SECURITY_HTTP_HEADERS_CACHE_KEY. 
        /// If cache is empty, Retrieve it from database and put into cache with key of SECURITY_HTTP_HEADERS_CACHE_KEY and expiry of 1 min.
        /// </summary>
        /// <returns>
        /// value of SecurityHeader to be set
        /// </returns>
        private SecurityHeaders GetSecurityHeaderValue()
        {
            // This read is done without the lock. The snapshot is one shared object that is only
            // read afterwards, so concurrent requests can use it safely.
            var result = (SecurityHeaders)MemoryCache.Default[SECURITY_HTTP_HEADERS_CACHE_KEY];
            if (result != null)
            {
                return result;
            }
            lock (updateLock)
            {
                // The value is checked again inside the lock, so threads that queued behind the
                // loader use its result instead of repeating the five option queries.
                result = (SecurityHeaders)MemoryCache.Default[SECURITY_HTTP_HEADERS_CACHE_KEY];
                if (result == null)
                {
                    using (GeneralEntityContext context = new GeneralEntityContext())
                    using (OptionRepository repo = new OptionRepository(context))
                    {
                        result = new SecurityHeaders
                        {
                            XFrameOptions = repo.GetSecurityXFrameOptions() ?? string.Empty,
                            StrictTransportSecurity = repo.GetSecruityStrictTransportSecurity() ?? string.Empty,
                            ContentSecurityPolicy = repo.GetSecurityContentSecurityPolicy() ?? string.Empty,
                            XXssProtection = repo.GetSecurityXXSSProtection() ?? string.Empty,
                            XContentTypeOptions = repo.GetSecurityXContentTypeOptions() ?? string.Empty
                        };
                        // The whole snapshot expires as a unit, so a change to any header option
                        // appears within about a minute.
                        MemoryCache.Default.Set(SECURITY_HTTP_HEADERS_CACHE_KEY, result, DateTimeOffset.Now.AddMinutes(1));
                    }
                }
            }
            return result;
        }

        private void OnPreSendRequestHeaders(object sender, EventArgs e)
        {
            try
            {
                HttpContext ctx = ((HttpApplication)sender).Context;
                SecurityHeaders headerValue = this.GetSecurityHeaderValue();

                // Removal happens before the additions, so a name in UnwantedHeaders and in the
                // configured set would still be written.
                RemoveUnwantedHeader(ctx);
                AddHeaderIfValid(ctx, "X-Frame-Options", headerValue.XFrameOptions);
                AddHeaderIfValid(ctx, "Strict-Transport-Security", headerValue.StrictTransportSecurity);
                AddHeaderIfValid(ctx, "Content-Security-Policy", headerValue.ContentSecurityPolicy);
                AddHeaderIfValid(ctx, "X-XSS-Protection", headerValue.XXssProtection);
                AddHeaderIfValid(ctx, "X-Content-Type-Options", headerValue.XContentTypeOptions);
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown, so a failed options read sends the response
                // without the extra headers rather than failing it.
                FormsLoggingService.Current.HandleError(null, ex);
            }
        }

        private void RemoveUnwantedHeader(HttpContext ctx)
        {
            if (ctx?.Response?.Headers != null)
            {
                foreach (var unwantedHeader in UnwantedHeaders)
                {
                    if (ctx.Response.Headers[unwantedHeader] != null)
                    {
                        ctx.Response.Headers.Remove(unwantedHeader);
                    }
                }
            }
        }

        private void AddHeaderIfValid(HttpContext ctx, string name, string value)
        {

            // Blank values are skipped. Set replaces any existing value with the same name rather
            // than adding a second one.
            if (!string.IsNullOrWhiteSpace(value))
            {
                ctx?.Response?.Headers?.Set(name, value);
            }
        }
    }
}
