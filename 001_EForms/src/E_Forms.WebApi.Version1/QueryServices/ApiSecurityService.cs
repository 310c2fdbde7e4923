using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Base of the services that decide what the user may use (global repository profiles, data sources ...): the
    /// application context they read and the role checks they ask.
    /// </summary>
    public abstract class ApiSecurityService
    {
        protected IEntityContext _appContext;
        protected ILfFormsRoles _lfFormsRoles;

        /// <summary>The user the checks are for; null: the signed-in user.</summary>
        protected ObnevioIdentity _currentUser;

        protected ApiSecurityService(IEntityContext appContext, ILfFormsRoles lfFormsRoles, ObnevioIdentity currentUser = null)
        {
            _appContext = appContext;
            _lfFormsRoles = lfFormsRoles;
            _currentUser = currentUser;
        }
    }
}
