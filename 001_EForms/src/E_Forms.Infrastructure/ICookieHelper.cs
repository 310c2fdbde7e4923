namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Defines methods for working with request cookies
    /// </summary>
    public interface ICookieHelper
    {
        /// <summary>
        /// Gets the cookie from the request
        /// </summary>
        /// <param name="request">The request to get the cookies from</param>
        /// <param name="cookieName">The cookie name</param>
        /// <returns>The cookie value of the cookie name</returns>
        string GetCookie(object request, string cookieName);
    }
}
