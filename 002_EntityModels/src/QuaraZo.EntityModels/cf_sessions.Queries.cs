using System;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_sessions
    {
        /// <summary>The session with the authentication code, or null.</summary>
        public static cf_sessions GetByAuthCode(IEntityContext appContext, string authCode)
        {
            return appContext.GetPersistenceContext().cf_sessions.FirstOrDefault(s => s.auth_code == authCode);
        }

        /// <summary>The session with the id, or null.</summary>
        public static cf_sessions GetBySessionId(IEntityContext appContext, int sessionId)
        {
            return appContext.GetPersistenceContext().cf_sessions.FirstOrDefault(s => s.id == sessionId);
        }

        /// <summary>The most recently active session with the authentication code, or null.</summary>
        public static cf_sessions GetByAuthCodeLatest(IEntityContext appContext, string authCode)
        {
            return appContext.GetPersistenceContext().cf_sessions.Where(s => s.auth_code == authCode).OrderByDescending(s => s.last_active).FirstOrDefault();
        }

        /// <summary>A new session, added to the context (saved with the next commit).</summary>
        public static cf_sessions CreateNewSession(IEntityContext appContext)
        {
            var session = new cf_sessions { last_active = DateTime.UtcNow };
            appContext.GetPersistenceContext().cf_sessions.Add(session);
            return session;
        }

        /// <summary>Removes the sessions with the authentication code.</summary>
        public static void DeleteSessions(IEntityContext appContext, string authCode)
        {
            var sessions = appContext.GetPersistenceContext().cf_sessions;
            sessions.RemoveRange(sessions.Where(s => s.auth_code == authCode).ToList());
        }

        /// <summary>Removes the sessions last active before <paramref name="lastActiveBefore"/>.</summary>
        public static void DeleteInactiveSession(IEntityContext appContext, DateTime lastActiveBefore)
        {
            var sessions = appContext.GetPersistenceContext().cf_sessions;
            sessions.RemoveRange(sessions.Where(s => s.last_active < lastActiveBefore).ToList());
        }
    }
}
