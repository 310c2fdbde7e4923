/*
 * Returns the current caller's metrics authorizations, which AuthorizationServices builds from the
 * shared web API context.
 */
using QuaraZo.SharedServices.QueryServices;
using System.Web.Http;
using QuaraZo.SharedServices.DataContracts;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class AuthorizationController : MainController
    {
        [ActionName("DefaultWebApiAction")]
        [HttpGet]
        public MetricsAuthorizationsDC Get()
        {
            AuthorizationServices services = new AuthorizationServices(_WebApiContext);
            return services.GetMetricsAuthorizations();
        }
    }
}
