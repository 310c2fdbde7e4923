using System.Data.Entity;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_api_session
    {
        /// <summary>The API session of the OAuth access token, with its session's user when the mode says so, or null.</summary>
        public static cf_api_session GetOauthSessionByToken(IEntityContext appContext, string accessToken, PreLoadingMode preLoadingMode)
        {
            IQueryable<cf_api_session> sessions = appContext.GetPersistenceContext().cf_api_session;
            if (preLoadingMode.HasFlag(PreLoadingMode.WithUser))
            {
                sessions = sessions.Include(s => s.cf_sessions.cf_users);
            }
            return sessions.FirstOrDefault(s => s.oauth_token == accessToken);
        }

        /// <summary>Adds this API session to the context (saved with the context's next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_api_session.Add(this);
        }
    }
}
