using System.Web;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// The cookie helper to support large cookies.
    /// </summary>
    public class CookieHelper : ICookieHelper
    {
        // the cookie limit browsers allowed is 4096, we happen to use 3500, in case of LF_XSRF_TOKEN.
        private const int COOKIE_LIMIT = 3500;


        /// <summary>
        /// This retrieves a large cookie from the http request.
        /// </summary>
        /// <param name="request">The http request, either HttpRequest or HttpRequestBase</param>
        /// <param name="cookieName">The original cookie name</param>
        /// <returns>The combined value of all the sub-cookies</returns>
        public string GetCookie(object request, string cookieName)
        {
            // Sub-cookies are named cookieName plus a zero-based index ("name0", "name1", ...).
            // The result is an empty string when "name0" is absent or the request is neither type.
            var combinedCookieValue = "";

            var nextCookieIndex = 0;
            bool continueFlag = false;

            // Any request object other than HttpRequest or HttpRequestBase leaves the flag false,
            // so nothing is read.
            if (request is HttpRequest)
            {
                continueFlag = (request as HttpRequest).Cookies.Get(cookieName + "0") != null;
            }
            else if(request is HttpRequestBase)
            {
                continueFlag = (request as HttpRequestBase).Cookies.Get(cookieName + "0") != null;
            }

            while (continueFlag)
            {
                // Keep combining the sub-cookies to the full cookie value
                if (request is HttpRequest)
                {
                    // The indexer is read only after Get found this name. A gap in the indices
                    // ends the loop, so parts after the gap are ignored.
                    combinedCookieValue +=
                        (request as HttpRequest).Cookies[cookieName + nextCookieIndex].Value;
                }
                else if (request is HttpRequestBase)
                {
                    combinedCookieValue +=
                        (request as HttpRequestBase).Cookies[cookieName + nextCookieIndex].Value;
                }

                // Get the next index
                nextCookieIndex += 1;
                if (request is HttpRequest)
                {
                    continueFlag = (request as HttpRequest).Cookies.Get(cookieName + nextCookieIndex) != null;
                }
                else if (request is HttpRequestBase)
                {
                    continueFlag = (request as HttpRequestBase).Cookies.Get(cookieName + nextCookieIndex) != null;
                }
            }

            return combinedCookieValue;
        }
    }
}
