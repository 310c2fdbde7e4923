/*
 * Lets the signed-in user list, create, delete and update their basic authentication entries.
 * Every action reads the user id from the current ObnevioIdentity and hands it, together with the
 * web API context, to the basic authentication service. Each operation is therefore scoped to the
 * caller's own user id.
 */
using QuaraZo.CommonUtils;
using E_Forms.WebApi.Version1.QueryServices;
using System.IdentityModel;
using System.IdentityModel.Services;
using System.Web;
using System.Web.Http;
using QuaraZo.SharedServices.DataContracts;
using System.Collections.Generic;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class BasicAuthenController : MainController
    {
        protected IBasicAuthenServices _BasicAuthenServices;
        public BasicAuthenController() : base()
        {
            // The concrete service is created in the constructor; the field is protected, so a
            // derived controller can replace it.
            _BasicAuthenServices = new BasicAuthenServices();
        }

        [ActionName("DefaultWebApiAction")]
        public List<BasicAuthenDC> Get()
        {
            // The direct cast throws InvalidCastException if the identity is not an
            // ObnevioIdentity, unlike the as-cast used elsewhere.
            int UserId = ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId;
            return _BasicAuthenServices.Get(_WebApiContext, UserId);
        }

        [ActionName("DefaultWebApiAction")]
        public BasicAuthenDC Post()
        {
            int UserId = ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId;
            // Post takes no body; the service generates the new entry itself and returns it.
            return _BasicAuthenServices.GenerateAndPost(_WebApiContext, UserId);
        }

        [ActionName("DefaultWebApiAction")]
        public void Delete(int id)
        {
            int UserId = ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId;
            _BasicAuthenServices.Delete(_WebApiContext, UserId, id);
        }

        [ActionName("DefaultWebApiAction")]
        public void Patch(int id, [FromBody]BasicAuthenDC auth)
        {
            int UserId = ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId;
            // The entry id comes from the route and the new values come from the request body.
            _BasicAuthenServices.Update(_WebApiContext, UserId, id, auth);
        }
    }
}
