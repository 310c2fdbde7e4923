using System.Web;

namespace E_Forms
{
    /// <summary>
    /// The HTTP context of the request being served, as the Web API's services and controllers read it
    /// (request, user, per-request items); null outside a request.
    /// </summary>
    public static class FormsHttpContext
    {
        public static HttpContextBase Current
        {
            get
            {
                return HttpContext.Current == null ? null : new HttpContextWrapper(HttpContext.Current);
            }
        }
    }
}
