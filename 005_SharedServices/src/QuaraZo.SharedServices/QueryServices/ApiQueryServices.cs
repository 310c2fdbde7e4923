using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Base of the query services: holds the Web API context (application context, signed-in user, repositories)
    /// that the service reads the database through.
    /// </summary>
    public abstract class ApiQueryServices : IApiQueryServices
    {
        /// <summary>The filter value that asks for the entries with nobody in the filtered role (e.g. tasks nobody owns).</summary>
        protected const string NONE = "none";

        protected IWebApiContext _WebApiContext;

        protected ApiQueryServices()
        {
        }

        protected ApiQueryServices(IWebApiContext webApiContext)
        {
            _WebApiContext = webApiContext;
        }

        /// <summary>
        /// For the callers outside a Web API request (the routing engine's jobs, caching): the context is made from
        /// the application context and the identity the job runs as.
        /// </summary>
        protected ApiQueryServices(IEntityContext appContext, ObnevioIdentity currentUser)
        {
            _WebApiContext = new WebApiContext(appContext)
            {
                CurrentLogonUserStub = new LfFormsUser(appContext, currentUser)
            };
        }

        /// <summary>
        /// True when the parameters ask for nothing of this service's data, so its caller can skip it.
        /// </summary>
        public virtual bool IsPopulationNone
        {
            get
            {
                return false;
            }
        }
    }
}
