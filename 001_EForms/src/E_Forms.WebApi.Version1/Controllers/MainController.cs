using E_Forms.Infrastructure;
using E_Forms.WebApi.InternalObjects.Authentication;
using E_Forms.WebApi.InternalObjects.ErrorHandling;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.QueryServices;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;

namespace E_Forms.WebApi.Version1.Controllers
{
    /// <summary>
    /// Base of the Web API controllers: before an action runs it sets up the Web API context of the request
    /// (the application context, the signed-in user, the URL helper and the auth key the call carries), through
    /// which the actions and their query services read the database; exceptions become error responses.
    /// </summary>
    [WebApiExceptionFilter]
    public class MainController : ApiController
    {
        /// <summary>
        /// Name of the query parameter that carries the auth key of a call made for a page without a session
        /// (e.g. the browser that renders a process diagram).
        /// </summary>
        public const string AuthKeyParameter = "authkey";

        protected IWebApiContext _WebApiContext;

        protected IBusinessProcessRepository _BusinessProcessRepository
        {
            get { return _WebApiContext.BusinessProcessRepository; }
        }

        protected IOptionRepository _OptionRepository
        {
            get { return _WebApiContext.OptionRepository; }
        }

        /// <summary>
        /// The by-pass keys handed out to the pages that call the Web API without a session.
        /// </summary>
        private static readonly IApiAuthKeyManager _AuthKeyManager = new ApiAuthKeyManager();

        /// <summary>
        /// Sets up the HTTP part of the controller, signs in an API client by the credentials of its Authorization header
        /// (<see cref="ApiAuthenticationAttribute"/>: before the user is read), then the Web API context of the request. An auth key the call
        /// carries must be a by-pass key handed out (and not used yet), else the call is refused (401): the actions
        /// skip some authority checks for a call with an auth key.
        /// </summary>
        protected override void Initialize(HttpControllerContext controllerContext)
        {
            base.Initialize(controllerContext);
            ApiAuthenticationAttribute.Authenticate(controllerContext.Request);
            string authkey = controllerContext.Request.GetQueryNameValuePairs()
                .Where(q => string.Equals(q.Key, AuthKeyParameter, StringComparison.OrdinalIgnoreCase))
                .Select(q => q.Value).FirstOrDefault();
            Guid key;
            if (authkey != null && !(Guid.TryParse(authkey, out key) && _AuthKeyManager.IsBypassKeyValid(key)))
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            InitializeWebApiContext(authkey);
        }

        /// <summary>
        /// Makes the Web API context over the request's application context.
        /// </summary>
        /// <param name="authkey">The auth key the call carries, null when none.</param>
        [ApiExplorerSettings(IgnoreApi = true)]
        [NonAction]
        public virtual void InitializeWebApiContext(string authkey)
        {
            _WebApiContext = new WebApiContext(FormsAppContext.Current)
            {
                CurrentLogonUserStub = GetCurrentLogonUser(authkey != null),
                UrlHelper = Url,
                Authkey = authkey
            };
        }

        /// <summary>
        /// The signed-in user of the request. A call that carries an auth key may come without a signed-in user:
        /// it gets a user with no identity; any other call without one is refused (401).
        /// </summary>
        protected LfFormsUser GetCurrentLogonUser(bool withAuthKey)
        {
            ObnevioIdentity identity = User != null ? User.Identity as ObnevioIdentity : null;
            if (identity == null || !identity.IsAuthenticated)
            {
                if (withAuthKey)
                {
                    return new LfFormsUser(FormsAppContext.Current);
                }
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            }
            return new LfFormsUser(FormsAppContext.Current, identity);
        }
    }
}
