using E_Forms.Infrastructure.Security;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Helpers;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Anti-forgery token validation of the Web API: every request that can change data (not GET, HEAD, OPTIONS or TRACE)
    /// must carry a valid token, except the requests to the excluded controller types; a request without one is refused (403).
    /// </summary>
    public sealed class WebApiValidateAntiForgeryTokenAttribute : AuthorizationFilterAttribute
    {
        private static readonly HashSet<HttpMethod> SafeMethods = new HashSet<HttpMethod> { HttpMethod.Get, HttpMethod.Head, HttpMethod.Options, HttpMethod.Trace };

        private readonly HashSet<Type> _TypesToExclude;

        public WebApiValidateAntiForgeryTokenAttribute() : this(new List<Type>())
        {
        }

        public WebApiValidateAntiForgeryTokenAttribute(List<Type> typesToExclude)
        {
            _TypesToExclude = new HashSet<Type>(typesToExclude);
        }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new ArgumentNullException("actionContext");
            }
            HttpRequestMessage request = actionContext.Request;
            if (SafeMethods.Contains(request.Method) || _TypesToExclude.Contains(actionContext.ControllerContext.ControllerDescriptor.ControllerType))
            {
                return;
            }
            try
            {
                AntiForgeryHelper.ValidateAntiForgery(request);
            }
            catch (System.Web.Mvc.HttpAntiForgeryException ex)
            {
                actionContext.Response = request.CreateErrorResponse(HttpStatusCode.Forbidden, ex.Message);
            }
        }
    }
}
