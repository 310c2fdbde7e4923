namespace E_Forms.Infrastructure.Security
{
    using QuaraZo.EntityModels;

    public partial class FormsSessionManager
    {
        // The session manager works in the request's application context (FormsAppContext.Current); its callers in the
        // MVC and Web API controllers name that context (FormsAppContext.Current, the Web API context's AppContext).

        /// <summary>Pings the session of <paramref name="authCode"/> as <see cref="this[string]"/> does, in <paramref name="appContext"/>.</summary>
        public LfFormsSession this[IEntityContext appContext, string authCode]
        {
            get
            {
                return this[authCode];
            }
        }

        /// <summary>Ends the session of <paramref name="authCode"/> as <see cref="TerminateConnection(string)"/> does, in <paramref name="appContext"/>.</summary>
        public void TerminateConnection(IEntityContext appContext, string authCode)
        {
            TerminateConnection(authCode);
        }

        /// <summary>The newest web session's authentication code of the user, as <see cref="GetAuthCode(int, int)"/> reads it in <paramref name="appContext"/>.</summary>
        public string GetAuthCode(IEntityContext appContext, int userId, int tenant)
        {
            return GetAuthCode(userId, tenant);
        }

        /// <summary>Sets a variable of the session as <see cref="SetSessionVariables(string, int, int, string, object)"/> does, in <paramref name="appContext"/>.</summary>
        public void SetSessionVariables(IEntityContext appContext, string authCode, int userId, int tenantId, string key, object value)
        {
            SetSessionVariables(authCode, userId, tenantId, key, value);
        }
    }
}
