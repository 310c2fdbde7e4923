/*
 * Lets the signed-in user list, create, delete and update their query-string authentication
 * entries. Each action reads UserId from the current ObnevioIdentity and passes it, with
 * _WebApiContext, to IQueryStringAuthenServices, which does the work.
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
    public class QueryStringAuthenController : MainController
    {
        /// <summary>
        /// Filled by the constructors: the parameterless one creates QueryStringAuthenServices, and
        /// the other accepts an injected implementation.
        /// </summary>
        protected E_Forms.WebApi.Version1.QueryServices.IQueryStringAuthenServices _QueryStringAuthenServices;

        public QueryStringAuthenController()
        {
            _QueryStringAuthenServices = new QueryServices.QueryStringAuthenServices();
        }

        public QueryStringAuthenController(E_Forms.WebApi.Version1.QueryServices.IQueryStringAuthenServices apiQueryServices)
        {
            _QueryStringAuthenServices = apiQueryServices;
        }

        // GET api/queryStringAuthen
        [ActionName("DefaultWebApiAction")]
        public List<QueryStringAuthenDC> Get()
        {
            ObnevioIdentity completeIdentity = (ObnevioIdentity)HttpContext.Current.User.Identity;
            return _QueryStringAuthenServices.Get(_WebApiContext, completeIdentity.UserId);
        }

        // POST api/queryStringAuthen
        [ActionName("DefaultWebApiAction")]
        public QueryStringAuthenDC Post()
        {
            // Post takes no body, so the service builds the new entry from the web API context and
            // the user id alone and returns it.
            ObnevioIdentity completeIdentity = (ObnevioIdentity)HttpContext.Current.User.Identity;
            return _QueryStringAuthenServices.GenerateAndPost(_WebApiContext, completeIdentity.UserId);
        }

        // DELETE api/queryStringAuthen/<id>
        [ActionName("DefaultWebApiAction")]
        public void Delete(int id)
        {
            ObnevioIdentity completeIdentity = (ObnevioIdentity)HttpContext.Current.User.Identity;
            // Both the owner's user id and the route id reach the service. The action returns
            // nothing, so callers see only the HTTP status.
            _QueryStringAuthenServices.Delete(_WebApiContext, completeIdentity.UserId, id);
        }

        // PATCH api/queryStringAuthen/<id>
        [ActionName("DefaultWebApiAction")]
        public void Patch(int id, [FromBody]E_Forms.WebApi.Version1.DataContracts.QueryStringAuthenDC qsa)
        {
            ObnevioIdentity completeIdentity = (ObnevioIdentity)HttpContext.Current.User.Identity;
            // Unlike the OAuth controller's Patch, the entry id comes from the route and the
            // changed values come from the body; both are passed through unchanged.
            _QueryStringAuthenServices.Update(_WebApiContext, completeIdentity.UserId, id, qsa);
        }
    }
}
