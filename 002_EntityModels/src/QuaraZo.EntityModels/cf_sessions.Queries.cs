using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_sessions
    {
        /// <summary>The authentication code as the column holds it (Guid.Empty, which no session has, for text that is no Guid).</summary>
        private static Guid ToAuthCode(string authCode)
        {
            Guid code;
            return Guid.TryParse(authCode, out code) ? code : Guid.Empty;
        }

        /// <summary>The session with the authentication code, or null.</summary>
        public static cf_sessions GetByAuthCode(IEntityContext appContext, string authCode)
        {
            var code = ToAuthCode(authCode);
            return appContext.GetPersistenceContext().cf_sessions.FirstOrDefault(s => s.auth_code == code);
        }

        /// <summary>The session with the id, or null.</summary>
        public static cf_sessions GetBySessionId(IEntityContext appContext, int sessionId)
        {
            return appContext.GetPersistenceContext().cf_sessions.FirstOrDefault(s => s.id == sessionId);
        }

        /// <summary>The most recently active session with the authentication code, or null.</summary>
        public static cf_sessions GetByAuthCodeLatest(IEntityContext appContext, string authCode)
        {
            var code = ToAuthCode(authCode);
            return appContext.GetPersistenceContext().cf_sessions.Where(s => s.auth_code == code).OrderByDescending(s => s.last_active).FirstOrDefault();
        }

        /// <summary>The sessions of that kind that the user holds in the tenant.</summary>
        public static IEnumerable<cf_sessions> GetMySessions(IEntityContext appContext, int userId, int tenantId, SessionType type)
        {
            return appContext.GetPersistenceContext().cf_sessions.Where(s => s.user_id == userId && s.tenant_id == tenantId && s.session_type == type).ToList();
        }

        /// <summary>Sets (adds or replaces) a variable of the sessions with the authentication code, and saves it.</summary>
        public static void SetSessionVariables(IEntityContext appContext, string authCode, string name, byte[] value)
        {
            var code = ToAuthCode(authCode);
            var db = appContext.GetPersistenceContext();
            foreach (var session in db.cf_sessions.Where(s => s.auth_code == code).ToList())
            {
                var variable = session.cf_session_variables.FirstOrDefault(v => v.variable_name == name);
                if (variable == null)
                {
                    variable = new cf_session_variables { variable_name = name };
                    session.cf_session_variables.Add(variable);
                }
                variable.variable_value = value;
            }
            appContext.Commit();
        }

        /// <summary>
        /// Keeps the group SIDs of the sessions with the authentication code (the encrypted JSON list the sign-in found)
        /// as their session variable GroupSidList, and saves it.
        /// </summary>
        public static void SetGroupSidByAuthCode(IEntityContext appContext, string authCode, string groupSids)
        {
            SetSessionVariables(appContext, authCode, "GroupSidList", groupSids == null ? null : System.Text.Encoding.UTF8.GetBytes(groupSids));
        }

        /// <summary>A new session, added to the context (saved with the next commit).</summary>
        public static cf_sessions CreateNewSession(IEntityContext appContext)
        {
            var session = new cf_sessions { last_active = DateTime.UtcNow };
            appContext.GetPersistenceContext().cf_sessions.Add(session);
            return session;
        }

        /// <summary>Removes the sessions with the authentication code (and their variables).</summary>
        public static void DeleteSessions(IEntityContext appContext, string authCode)
        {
            var code = ToAuthCode(authCode);
            var db = appContext.GetPersistenceContext();
            db.cf_session_variables.RemoveRange(db.cf_session_variables.Where(v => v.cf_sessions.auth_code == code).ToList());
            db.cf_sessions.RemoveRange(db.cf_sessions.Where(s => s.auth_code == code).ToList());
        }

        /// <summary>Removes the sessions last active before <paramref name="lastActiveBefore"/> (and their variables).</summary>
        public static void DeleteInactiveSession(IEntityContext appContext, DateTime lastActiveBefore)
        {
            var db = appContext.GetPersistenceContext();
            db.cf_session_variables.RemoveRange(db.cf_session_variables.Where(v => v.cf_sessions.last_active < lastActiveBefore).ToList());
            db.cf_sessions.RemoveRange(db.cf_sessions.Where(s => s.last_active < lastActiveBefore).ToList());
        }
    }
}
