using System;
using System.Linq;
using System.Text;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.InternalObjects.Authentication
{
    /// <summary>
    /// The "Basic" sign-in of an API client: the access id and key (base64 of "accessId:key") that the user generated
    /// (cf_api_basic_auth, key kept encrypted). It holds when the access id is activated and its key matches.
    /// </summary>
    public class BasicAuthentication : IApiAuthentication
    {
        private readonly string _accessId;
        private readonly string _key;
        private cf_api_session _apiSession;

        /// <param name="parameter">The parameter of the Authorization header: base64 of "accessId:key".</param>
        public BasicAuthentication(string parameter)
        {
            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(parameter ?? string.Empty));
            }
            catch (FormatException)
            {
                return;
            }
            int colon = credentials.IndexOf(':');
            if (colon > 0)
            {
                _accessId = credentials.Substring(0, colon);
                _key = credentials.Substring(colon + 1);
            }
        }

        public bool CheckAndParseAuthentication(out cf_users user)
        {
            user = null;
            if (_accessId == null)
            {
                return false;
            }
            var basicAuth = cf_api_basic_auth.GetByAccessId(FormsAppContext.Current, _accessId);
            if (basicAuth == null || !basicAuth.basic_auth_is_activated || _key != LFEncryptionProvider.Decrypt(basicAuth.basic_auth_access_key))
            {
                return false;
            }
            user = FormsAppContext.Current.GetPersistenceContext().cf_users.FirstOrDefault(u => u.user_id == basicAuth.user_id);
            return user != null;
        }

        /// <summary>The API session of this sign-in: made for the given web session, else the one made before (or null).</summary>
        public cf_api_session AssignApiSession(cf_sessions session = null)
        {
            if (_apiSession == null && session != null)
            {
                _apiSession = new cf_api_session() { sess_id = session.id, api_type = ApiType.Basic };
                _apiSession.Add(FormsAppContext.Current);
            }
            return _apiSession;
        }
    }
}
