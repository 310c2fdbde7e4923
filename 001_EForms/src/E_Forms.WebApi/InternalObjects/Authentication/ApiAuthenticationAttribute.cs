using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.InternalObjects.Authentication
{
    /// <summary>
    /// Signs a Web API call in with the API credentials of its Authorization header: "Basic" with an access id and key
    /// (<see cref="BasicAuthentication"/>), or "Oauth" with the token of an OAuth sign-in (<see cref="OauthAuthentication"/>).
    /// The call then runs as the credentials' user: a Basic sign-in gets an API session of its own (a web session with
    /// its cf_api_session), an OAuth token is its session. Refused credentials get 401, the scheme named in the
    /// WWW-Authorization header. A call without API credentials keeps the sign-in of its cookie.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class ApiAuthenticationAttribute : AuthorizationFilterAttribute
    {
        /// <summary>The request property that marks a call already signed in by its API credentials.</summary>
        private const string SignedInProperty = "E_Forms.WebApi.ApiAuthentication";

        /// <summary>API sessions a user keeps at most (as FormsSessionManager's OAUTH_SESSION_LIMIT_PER_USER); the oldest end first.</summary>
        private const int API_SESSION_LIMIT_PER_USER = 3;

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            Authenticate(actionContext.Request);
        }

        /// <summary>
        /// Signs the call in with the API credentials of its Authorization header (once per call); 401 when they are
        /// refused. A call without them is left as it is.
        /// </summary>
        public static void Authenticate(HttpRequestMessage request)
        {
            AuthenticationHeaderValue header = request.Headers.Authorization;
            if (header == null || request.Properties.ContainsKey(SignedInProperty))
            {
                return;
            }
            IApiAuthentication apiAuth;
            switch (header.Scheme.ToLowerInvariant())
            {
                case ApiAuthConstants.BASIC_AUTH_SCHEME_LOWER:
                    apiAuth = new BasicAuthentication(header.Parameter);
                    break;
                case ApiAuthConstants.OAUTH_AUTH_SCHEME_LOWER:
                    apiAuth = new OauthAuthentication(header.Parameter);
                    break;
                default:
                    return;
            }

            cf_users user;
            if (!apiAuth.CheckAndParseAuthentication(out user) || !user.IsActivated)
            {
                HttpResponseMessage refusal = request.CreateResponse(HttpStatusCode.Unauthorized);
                refusal.Headers.Add(ApiAuthConstants.API_AUTH_RESPONSE_HEADER, header.Scheme);
                throw new HttpResponseException(refusal);
            }

            cf_api_session apiSession = apiAuth.AssignApiSession() ?? apiAuth.AssignApiSession(CreateSession(user));
            FormsAppContext.Current.Commit();
            cf_sessions session = apiSession.cf_sessions ?? cf_sessions.GetBySessionId(FormsAppContext.Current, apiSession.sess_id);

            var principal = new GenericPrincipal(new ObnevioIdentity(user.username, session.auth_code.ToString(), user.sid, session.tenant_id, user.user_id), new string[0]);
            request.GetRequestContext().Principal = principal;
            Thread.CurrentPrincipal = principal;
            if (HttpContext.Current != null)
            {
                HttpContext.Current.User = principal;
            }
            request.Properties[SignedInProperty] = true;
        }

        /// <summary>A new web session of the user (saved), for an API session; the user's oldest API sessions end beyond the limit.</summary>
        private static cf_sessions CreateSession(cf_users user)
        {
            var db = FormsAppContext.Current.GetPersistenceContext();
            var apiSessions = db.cf_api_session.Include("cf_sessions").Where(a => a.cf_sessions.user_id == user.user_id).OrderBy(a => a.cf_sessions.last_active).ToList();
            foreach (var old in apiSessions.Take(apiSessions.Count - (API_SESSION_LIMIT_PER_USER - 1)))
            {
                db.cf_sessions.Remove(old.cf_sessions);
                db.cf_api_session.Remove(old);
            }
            var session = cf_sessions.CreateNewSession(FormsAppContext.Current);
            session.auth_code = Guid.NewGuid();
            session.session_type = SessionType.Api;
            session.user_id = user.user_id;
            session.tenant_id = user.cf_tenant_user_mapping.Select(m => m.tenant_id).FirstOrDefault();
            session.machine = HttpContext.Current != null ? HttpContext.Current.Request.UserHostAddress : string.Empty;
            FormsAppContext.Current.Commit();
            return session;
        }
    }
}
