using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Helpers;

namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// Validates the anti-forgery token of a request: the cookie token that the page's
    /// <c>AntiForgery.GetHtml</c> issued, against the form token the page sends back in the
    /// "__RequestVerificationToken" header (script calls) or form field (posted forms).
    /// Throws <see cref="System.Web.Mvc.HttpAntiForgeryException"/> when they are missing or do not match.
    /// </summary>
    public static class AntiForgeryHelper
    {
        public const string TokenName = "__RequestVerificationToken";

        public static void ValidateAntiForgery(HttpRequest request)
        {
            ValidateAntiForgery(new HttpRequestWrapper(request));
        }

        public static void ValidateAntiForgery(HttpRequestBase request)
        {
            HttpCookie cookie = request.Cookies[AntiForgeryConfig.CookieName];
            AntiForgery.Validate(cookie != null ? cookie.Value : null, request.Headers[TokenName] ?? request.Form[TokenName]);
        }

        public static void ValidateAntiForgery(HttpRequestMessage request)
        {
            string cookieToken = request.Headers.GetCookies(AntiForgeryConfig.CookieName)
                .Select(c => c[AntiForgeryConfig.CookieName].Value).FirstOrDefault();
            string formToken = request.Headers.Contains(TokenName) ? request.Headers.GetValues(TokenName).FirstOrDefault() : null;
            AntiForgery.Validate(cookieToken, formToken);
        }
    }
}
