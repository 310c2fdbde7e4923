/*
 * Declares a contract for checking a call's authentication, which also yields the user, and for
 * assigning an API session record.
 */
using System.Web.Http.Routing;

namespace E_Forms.WebApi.InternalObjects
{
    public interface IApiAuthentication
    {
        bool CheckAndParseAuthentication(out QuaraZo.EntityModels.cf_users formUser);
        QuaraZo.EntityModels.cf_api_session AssignApiSession(QuaraZo.EntityModels.cf_sessions session = null);
    }

}
