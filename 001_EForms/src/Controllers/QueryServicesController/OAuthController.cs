/*
 * Exposes the signed-in user's OAuth records over Web API. Each data action casts the current
 * identity to ObnevioIdentity and takes its UserId. It passes that id, together with the
 * _WebApiContext from MainController, to the IOAuthServices instance, so reads and changes are
 * scoped to that user.
 */
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using E_Forms.WebApi.Version1.DataContracts;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class OAuthController : MainController
    {
        /// <summary>
        /// Set by one of the two constructors: the parameterless one builds the default
        /// OAuthServices, and the other accepts any IOAuthServices implementation.
        /// </summary>
        protected E_Forms.WebApi.Version1.QueryServices.IOAuthServices _OAuthServices;

        public OAuthController()
        {
            _OAuthServices = new QueryServices.OAuthServices();
        }

        public OAuthController(E_Forms.WebApi.Version1.QueryServices.IOAuthServices Services)
        {
            _OAuthServices = Services;
        }

        // POST webapi/oauth/accesstoken
        [ActionName("accesstoken")]
        [HttpPost]
        public string CreateAccessToken()
        {
            return "webapi/v1/resource/subresource2";
        }

        // GET webapi/oauth
        [ActionName("DefaultWebApiAction")]
        public List<OAuthDC> Get()
        {
            // The cast throws InvalidCastException if the request's identity is not an
            // ObnevioIdentity, so these actions need the authentication step to have installed
            // that type.
            ObnevioIdentity completeIdentity = (ObnevioIdentity)(HttpContext.Current.User.Identity);
            return _OAuthServices.Get(_WebApiContext, completeIdentity.UserId);
        }

        // POST webapi/oauth
        [ActionName("DefaultWebApiAction")]
        public OAuthDC Post([FromBody]OAuthDC auth)
        {
            ObnevioIdentity completeIdentity = (ObnevioIdentity)HttpContext.Current.User.Identity;
            // The service receives the posted contract together with the user id, and the response
            // body is whatever OAuthDC the service returns.
            return _OAuthServices.GenerateAndPost(_WebApiContext, completeIdentity.UserId, auth);
        }

        // DELETE webapi/oauth/5
        [ActionName("DefaultWebApiAction")]
        public void Delete(int id)
        {
            ObnevioIdentity completeIdentity = (ObnevioIdentity)HttpContext.Current.User.Identity;
            _OAuthServices.Delete(_WebApiContext, completeIdentity.UserId, id);
        }

        // PATCH webapi/oauth
        [ActionName("DefaultWebApiAction")]
        public void Patch([FromBody]OAuthDC auth)
        {
            ObnevioIdentity completeIdentity = (ObnevioIdentity)HttpContext.Current.User.Identity;
            _OAuthServices.Update(_WebApiContext, completeIdentity.UserId, auth);
        }
    }
}
