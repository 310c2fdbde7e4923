using E_Forms.WebApi.InternalObjects;
using E_Forms.WebCommonCtrlOverrides;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Web;

namespace E_Forms.Infrastructure.Security
{
    public partial class FormsSessionManager
    {
        /// <summary>
        /// These limits apply per user and tenant. Normal sessions allow 4; every other session
        /// type allows 3.
        /// </summary>
        const int OAUTH_SESSION_LIMIT_PER_USER = 3;
        const int SESSION_LIMIT_PER_USER = 4;
        /// <summary>
        /// This is both the cleanup interval and the fallback for AnonymousSessionExpiration when
        /// the option does not parse.
        /// </summary>
        const int SESSION_REFRESH_HOURS = 4;
        /// <summary>
        /// Last-active changes are committed at most once per 5 seconds. Pings in between only
        /// update the tracked entity.
        /// </summary>
        const int COMMIT_LAST_ACTIVE_INTERVAL_IN_SECONDS = 5;
        /// <summary>
        /// A cached session is served without rebuilding for one day after LastAuthDate. After
        /// that, PingConnection rebuilds it from the database.
        /// </summary>
        const int USER_SESSION_NEED_RETRY_DAYS = 1;
        static FormsSessionManager manager = null;
        static bool FirstTime = true;
        static DateTime LastExec = DateTime.UtcNow;
        /// <summary>
        /// -1 means not loaded yet. AddNewSession fills this from cf_options on its first call.
        /// </summary>
        static int AnonymousSessionExpiration = -1;
        LfFormsSessionCache sessionCache = new LfFormsSessionCache();
        DateTime nextCommitTime;

        private FormsSessionManager()
        {
        }

        public static FormsSessionManager Sessions
        {
            get
            {
                if (manager == null)
                {
                    manager = new FormsSessionManager();
                }
                return manager;
            }
        }

        /// <summary>
        /// Create a new web session for a normal user
        /// </summary>
        /// <param name="userName">The name of the user</param>
        /// <param name="password">The password of the user</param>
        /// <param name="tenantName">The tenant name of the user</param>
        /// <param name="sessionToKill">Indicate a session that needs to kill if reached maximum session count. </param>
        /// <param name="oauth_id">The id of oauth record</param>
        /// <returns>The new session</returns>
        public LfFormsSession CreateConnection(String userName, String password, String tenantName, String sessionToKill = "", int oauth_id = 0)
        {
            LfFormsSession newSession = null;
            var userType = cf_users.GetUserType(FormsAppContext.Current, userName);
            if (userType == UserType.FormUser || userType == UserType.Normal || userType == UserType.OAuthUser)
            {
                newSession = new LfFormsParticipantSession();
                newSession.LogIn(userName, password, tenantName);
            }
            else if (userType == UserType.LDAPUser)
            {
                newSession = new LfFormsLDAPSession();
                newSession.LogIn(userName, password, tenantName);
            }
            else
            {
                newSession = new LfFormsNamedUserSession();
                newSession.LogIn(userName, password, tenantName);
            }
            // Both branches pass forceKill true, so reaching the limit evicts the oldest sessions
            // instead of throwing ExceedSessionLimitException. oauth_id 0 means a normal web
            // session; any other value ties an Api session to that OAuth record.
            if (oauth_id == 0)
            {
                return CreateNormalSession(newSession, true);
            }
            else
            {
                var authenticationCode = newSession.AuthenticationCode;
                CreateApiSession(newSession, new OauthAuthentication(authenticationCode, oauth_id), true);
                return newSession;
            }
        }

        /// <summary>
        /// Create a new web session for an anonymous user
        /// </summary>
        /// <param name="uqid">The authentication code of the anonymous session</param>
        /// <returns>The new session</returns>
        public LfFormsSession CreateConnection(String uqid)
        {
            return CreateNormalSession(new LfFormsAnonymousSession(uqid));
        }

        /// <summary>
        /// Ping to check the web session, updating last active time
        /// </summary>
        /// <param name="authCode">The authentication code of the session to ping</param>
        /// <param name="userId">The id of the session user</param>
        /// <param name="tenantId">The tenant id of the session</param>
        /// <param name="userAction">Whether this ping is a user action</param>
        /// <returns>The updated session</returns>
        public LfFormsSession PingConnection(String authCode, int userId, int tenantId, bool userAction)
        {
            LfFormsSession current = null;
            try
            {
                if (String.IsNullOrEmpty(authCode))
                {
                    throw new AuthenticationException();
                }

                //for adhoc connections and open connections (no variables), we do not have to check the database 
                if (this.sessionCache.Contains(authCode))
                {
                    current = sessionCache[authCode];
                    // Example: LastAuthDate at 10:00 keeps this session served from cache until
                    // 10:00 the next day.
                    if (current.LastAuthDate > DateTime.UtcNow.AddDays(-USER_SESSION_NEED_RETRY_DAYS))
                    {
                        if (userAction)
                        {
                            current.PingMe();
                            var sessionData = cf_sessions.GetByAuthCode(FormsAppContext.Current, authCode);
                            // If the row is gone but the cache still holds the session, the
                            // session is stored again rather than rejected.
                            if (sessionData == null)
                            {
                                return CreateNormalSession(current);
                            }

                            sessionData.last_active = current.LastActive;
                            if (DateTime.UtcNow > this.nextCommitTime)
                            {
                                FormsAppContext.Current.Commit();
                                nextCommitTime = DateTime.UtcNow.AddSeconds(COMMIT_LAST_ACTIVE_INTERVAL_IN_SECONDS);
                            }
                        }

                        // A ping that is not a user action returns without touching last active.
                        return current;
                    }
                }

                // Reached on a cache miss or when the cached session is older than one day. The
                // userId and tenantId arguments are always replaced by the stored row's values, or
                // null is returned, so they never decide the result.
                var userIdToConv = userId;
                var tenantIdToConv = tenantId;

                var sessionEntity = cf_sessions.GetByAuthCode(FormsAppContext.Current, authCode);
                if (sessionEntity != null)
                {
                    userIdToConv = sessionEntity.user_id;
                    tenantIdToConv = sessionEntity.tenant_id;
                }
                else
                {
                    return null;
                }

                var authUser = cf_users.GetSingleUserById(FormsAppContext.Current, userIdToConv);
                if (authUser == null)
                {
                    return null;
                }

                // For non-anonymous users, GetSession sets LastAuthDate to now, which restarts the
                // one-day cache window.
                current = GetSession(authUser, tenantIdToConv, authCode);

                // load variables for this user
                if (sessionEntity != null)
                {
                    // Each variable is deserialized on its own, so a failing one is logged and
                    // skipped while the rest still load. A null value becomes an empty stream,
                    // which fails and is skipped.
                    foreach (var variable in sessionEntity.cf_session_variables)
                    {
                        try
                        {
                            using (var ms = new MemoryStream(variable.variable_value ?? new byte[0]))
                            {
                                var value = new BinaryFormatter().Deserialize(ms);
                                current.Variables[variable.variable_name] = value;
                            }
                        }
                        catch (Exception e)
                        {
                            E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(e);
                        }
                    }
                }

                // AddNewSession first terminates the row with this auth code, then stores a fresh
                // one and caches it.
                return CreateNormalSession(current);
            }
            catch (Exception ex)
            {
                // AuthenticationException passes through unchanged. Any other failure, including
                // ExceedSessionLimitException from CreateNormalSession, returns the session
                // already built when there is one.
                if (ex is AuthenticationException)
                {
                    throw;
                }

                //it may cause by a db command timeout, 
                //as we have cached the session already, ignore this db exception and return the session
                if (current != null)
                {
                    return current;
                }
                //no session in this db?
                throw new AuthenticationException();
            }
        }

        /// <summary>
        /// The ping is not a user action, so last active is not updated. Without a session, an
        /// anonymous one is created under this auth code. The in-memory value is set before
        /// serialization, so a value BinaryFormatter cannot serialize stays in the cached session
        /// but is not stored. Every failure is logged and swallowed.
        /// </summary>
        public void SetSessionVariables(string authCode, int userId, int tenantId, string key, object value)
        {
            try
            {
                var session = this.PingConnection(authCode, userId, tenantId, false);
                if (session == null)
                {
                    session = this.CreateConnection(authCode);
                }

                session.Variables[key] = value;
                // save it in database
                using (var ms = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(ms, value);
                    cf_sessions.SetSessionVariables(FormsAppContext.Current, authCode, key, ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Ping indexer
        /// </summary>
        public LfFormsSession this[string authCode]
        {
            // Counts as a user action. The zero ids do not matter, because PingConnection reads
            // the ids from the stored row.
            get
            {
                return PingConnection(authCode, 0, 0, true);
            }
        }


        /// <summary>
        /// Get the authorize code of the specified user
        /// </summary>
        /// <param name="userId">The user Id</param>
        /// <param name="tenant">Tenant Id</param>
        /// <returns></returns>
        public string GetAuthCode(int userId, int tenant)
        {
            IEnumerable<cf_sessions> sessions = cf_sessions.GetMySessions(FormsAppContext.Current, userId, tenant, SessionType.Normal);
            var existedSessions = new List<LFFormSessionInfo>();
            foreach (var s in sessions)
            {
                existedSessions.Add(GetSessionInfo(s.auth_code.ToString(), s.last_active, s.machine));
            }

            existedSessions = existedSessions.Distinct(new LFFormSessionInfoComparer()).ToList();
            existedSessions.Sort(CompareByDate);

            return existedSessions.LastOrDefault()?.AuthCode ?? string.Empty;
        }

        /// <summary>
        /// Get a session for the specified user
        /// </summary>
        /// <param name="authUser">User model</param>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="authCode"></param>
        /// <returns>Session of the user</returns>
        public LfFormsSession GetSession(cf_users authUser, int tenantId, string authCode = "")
        {
            var userType = authUser.user_type;
            LfFormsSession newSession = null;
            // The anonymous user id is checked before user type. Anonymous sessions do not get
            // LastAuthDate set here.
            if (authUser.user_id == (int)UserAccountId.Anonymous)
            {
                newSession = new LfFormsAnonymousSession(authCode);
            }
            else
            {
                if (userType == UserType.FormUser || userType == UserType.Normal)
                {
                    newSession = new LfFormsParticipantSession(authUser, 0, authCode);
                }
                else if (userType == UserType.LDAPUser)
                {
                    newSession = new LfFormsLDAPSession(authUser, authCode);
                }
                else if (userType == UserType.FormIdentityProviderUser || userType == UserType.WindowsIdentityProviderUser || userType == UserType.GoogleIdentityProviderUser || userType == UserType.OAuthUser)
                {
                    newSession = new LfFormsSSOSession(authUser, authCode);
                }
                else
                {
                    newSession = new LfFormsNamedUserSession(authUser, authCode);
                }
                newSession.LastAuthDate = System.DateTime.UtcNow;
            }
            return newSession;
        }

        /// <summary>
        /// Terminate a session for a specified authentication code
        /// </summary>
        /// <param name="authCode">Authentication code</param>
        public void TerminateConnection(string authCode)
        {
            // An empty code is a no-op. All exceptions are swallowed. If Commit throws, the cache
            // entry is already removed while the row may remain.
            if (String.IsNullOrEmpty(authCode))
            {
                return;
            }
            try
            {
                cf_sessions.DeleteSessions(FormsAppContext.Current, authCode);
                sessionCache.Remove(authCode);
                FormsAppContext.Current.Commit();
            }
            catch
            { }
        }

        /// <summary>
        /// It compares two LFFormSessionInfo objects via their LastActive
        /// </summary>
        /// <param name="x">session info</param>
        /// <param name="y">another session info</param>
        /// <returns>the return comparison result</returns>
        private static int CompareByDate(LFFormSessionInfo x, LFFormSessionInfo y)
        {
            return x.LastActive.CompareTo(y.LastActive);
        }

        /// <summary>
        /// Create a new api connection
        /// </summary>
        /// <param name="authUser">The user</param>
        /// <param name="tenantId">The tenant id</param>
        /// <param name="apiAuth">The api authentication</param>
        /// <returns>The session</returns>
        internal LfFormsSession CreateApiConnection(cf_users authUser, int tenantId, IApiAuthentication apiAuth)
        {
            // OAuth reuses the api session that AssignApiSession(null) returns and throws when
            // there is none. It only refreshes last active: no new row is stored and nothing is
            // cached. Other authentication types store a new Api session with forceKill true.
            if (apiAuth is OauthAuthentication)
            {
                var apiSession = apiAuth.AssignApiSession(null);
                if (apiSession == null)
                {
                    throw new Exception();
                }
                apiSession.cf_sessions.last_active = System.DateTime.UtcNow;
                FormsAppContext.Current.Commit();
                var authCode = apiSession.cf_sessions.auth_code.ToString();
                return GetSession(authUser, tenantId, authCode);
            }
            else
            {
                var session = GetSession(authUser, tenantId);
                CreateApiSession(session, apiAuth, true);
                return session;
            }
        }

        /// <summary>
        /// Create a web session for the specified user with the specific tenant
        /// </summary>
        /// <param name="fullName">The name of the user, it is in the form of "firstname lastname"</param>
        /// <param name="tenantId">The tenant id</param>
        /// <returns></returns>
        internal LfFormsSession CreateConnection(string fullName, int tenantId)
        {
            // Throws AuthenticationException when no active user matches fullName.
            var user = cf_users.GetActiveUser(FormsAppContext.Current, fullName);
            if (user == null)
            {
                throw new AuthenticationException();
            }
            return CreateNormalSession(GetSession(user, tenantId));
        }

        /// <summary>
        /// Create and save a session for the specified session instance
        /// </summary>
        /// <param name="newSession">The session to create</param>
        /// <param name="forceKill">Kill the last session is session count reach the max</param>
        /// <returns>A session</returns>
        public LfFormsSession CreateNormalSession(LfFormsSession newSession, bool forceKill = false)
        {
            // forceKill defaults to false, so reaching the session limit throws
            // ExceedSessionLimitException with the existing sessions.
            AddNewSession(newSession, SessionType.Normal, forceKill);

            return newSession;
        }

        /// <summary>
        /// Create a LFFormSessionInfo instance for the specified sessions
        /// </summary>
        /// <param name="authCode">The authenticate code</param>
        /// <param name="lastActive">The last time this session is active.</param>
        /// <param name="machine">The machine where the user use</param>
        private LFFormSessionInfo GetSessionInfo(string authCode, DateTime lastActive, string machine)
        {
            return new LFFormSessionInfo()
            {
                AuthCode = authCode,
                LastActive = lastActive,
                Machine = machine,
            };
        }

        /// <summary>
        /// Terminate the sessions expired
        /// </summary>
        public void DeleteInactiveSessions()
        {
            using (FormsAppContext cxt = new FormsAppContext())
            {
                // Deletes sessions whose last active is older than AnonymousSessionExpiration
                // days. It runs on the background thread started by AddNewSession and opens its
                // own context.
                cf_sessions.DeleteInactiveSession(cxt, System.DateTime.UtcNow.AddDays(-AnonymousSessionExpiration));
                cxt.Commit();
            }
        }

        /// <summary>
        /// Save the given session info into database
        /// </summary>
        /// <param name="newSession">Session</param>
        /// <param name="type">Session type</param>
        /// <param name="forceKill">Whether need kill sessions of same user while the sessions are exceed the limit</param>
        /// <returns>The saved sessions</returns>
        private cf_sessions AddNewSession(LfFormsSession newSession, SessionType type, bool forceKill)
        {
            if (AnonymousSessionExpiration == -1)
            {
                if (!int.TryParse(cf_options.GetAnonymousSessionTimeout(FormsAppContext.Current), out AnonymousSessionExpiration))
                {
                    AnonymousSessionExpiration = SESSION_REFRESH_HOURS;
                }
            }
            // Cleanup runs on the first call, then at most every 4 hours, on a separate thread so
            // the request does not wait. Exceptions are logged inside the thread, because an
            // unhandled exception on a thread ends the process.
            if (FirstTime || LastExec.AddHours(SESSION_REFRESH_HOURS).CompareTo(System.DateTime.UtcNow) < 0)
            {
                System.Threading.Thread thd = new System.Threading.Thread(() =>
                {
                    try
                    {
                        DeleteInactiveSessions();
                    }
                    catch (Exception ex)
                    {
                        E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex);
                    }
                });
                thd.Start();
                FirstTime = false;
                LastExec = System.DateTime.UtcNow;
            }
            if (newSession.UserId != (int)UserAccountId.Anonymous)
            {
                // Removing any row with the same auth code first makes re-adding a session replace
                // it instead of counting against the limit.
                TerminateConnection(newSession.AuthenticationCode); //keep the same sessions
                //Access control: check number of sessions
                var sessions = cf_sessions.GetMySessions(FormsAppContext.Current, newSession.UserId, newSession.TenantId, type);
                int limit = ((type == SessionType.Normal) ? SESSION_LIMIT_PER_USER : OAUTH_SESSION_LIMIT_PER_USER);
                // BypassLicense sessions skip the limit. Example: with limit 4 and 4 stored rows,
                // forceKill false throws; forceKill true terminates the oldest until 3 remain,
                // leaving room for the new one.
                if (!newSession.BypassLicense && sessions.Count() >= limit)
                {
                    //session count is out of limits
                    var existedSessions = new List<LFFormSessionInfo>();
                    foreach (var s in sessions)
                    {
                        existedSessions.Add(GetSessionInfo(s.auth_code.ToString(), s.last_active, s.machine));
                    }
                    //remove duplicated session records
                    //sort it
                    existedSessions = existedSessions.Distinct(new LFFormSessionInfoComparer()).OrderBy(r => r.LastActive).ToList();
                    if (forceKill == false)
                    {
                        throw new ExceedSessionLimitException(existedSessions);
                    }
                    //we need to kill some oldest sessions
                    while (existedSessions.Count >= limit)
                    {     //kill oldest session until we are ok                        
                        TerminateConnection(existedSessions[0].AuthCode);
                        existedSessions.RemoveAt(0);
                    }
                }
            }
            //Save session to database
            var sessionToAdd = cf_sessions.CreateNewSession(FormsAppContext.Current);
            // AuthenticationCode must be a Guid string. Any other format throws FormatException
            // here.
            sessionToAdd.auth_code = new Guid(newSession.AuthenticationCode);
            sessionToAdd.last_active = newSession.LastActive;
            sessionToAdd.tenant_id = newSession.TenantId;
            sessionToAdd.user_id = newSession.UserId;
            sessionToAdd.ip_address = newSession.ClientIPAddress;
            sessionToAdd.machine = newSession.ClientMachine;
            sessionToAdd.session_type = type;
            // The commit comes before caching, so a failed commit leaves nothing in the cache.
            FormsAppContext.Current.Commit();
            sessionCache.Cache(newSession.AuthenticationCode, newSession);
            return sessionToAdd;
        }

        /// <summary>
        /// Create and save an api session for the specified session instance
        /// </summary>
        /// <param name="formsSession">The session to create</param>
        /// <param name="apiAuth">The api authentication</param>
        /// <param name="forceKill">Kill session if reached max limitation</param>
        /// <returns>A session</returns>
        public cf_api_session CreateApiSession(LfFormsSession formsSession, IApiAuthentication apiAuth, bool forceKill = false)
        {
            // The session row is committed inside AddNewSession. The api record is then assigned
            // and committed separately.
            var newSession = AddNewSession(formsSession, SessionType.Api, forceKill);
            var apiSession = apiAuth.AssignApiSession(newSession);
            FormsAppContext.Current.Commit();
            return apiSession;
        }

        /// <summary>
        /// Gets the last active time of a given authentication code
        /// </summary>
        /// <param name="authCode">Specified authentication code</param>
        /// <returns>The last active time</returns>
        public DateTime? GetLastActiveTime(string authCode)
        {
            // The cache is checked first, then the latest stored row. Returns null when neither
            // has the code.
            if (sessionCache.Contains(authCode))
            {
                var session = sessionCache[authCode];
                return session.LastActive;
            }
            var sessionData = cf_sessions.GetByAuthCodeLatest(FormsAppContext.Current, authCode);
            if (sessionData != null)
            {
                return sessionData.last_active;
            }
            return null;
        }
    }
}
