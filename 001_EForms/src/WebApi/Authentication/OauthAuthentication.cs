/*
 * Authenticates API calls by an OAuth access token tied to a stored API session. The constructor
 * keeps the token and an id. CheckAndParseAuthentication loads the session by token together with
 * its user, deletes it and fails when its last activity is too old, and otherwise refreshes that
 * activity time and returns the user. AssignApiSession reuses the cached session, looks one up by
 * token, or creates a record for a given session. Every method works through the shared
 * _oauthSession field, so whichever call fills it first decides the session the others use.
 */
using System;
using System.Collections.Generic;
using System.Web;
using QuaraZo.EntityModels;
using E_Forms.WebApi.InternalObjects;
using E_Forms.Infrastructure;
using E_Forms.WebCommonCtrlOverrides;

namespace E_Forms.WebApi.InternalObjects
{
    public class OauthAuthentication:IApiAuthentication
    {
        private String _accessToken;
        private cf_api_session _oauthSession;
        private int _oauthId=0;

        public OauthAuthentication()
        {
        }
        public OauthAuthentication(string accessToken, int auth=0)
        {
            this._accessToken = accessToken;
            this._oauthId = auth;
        }

        public bool CheckAndParseAuthentication(out QuaraZo.EntityModels.cf_users user)
        {
            try
            {
                user = null;
                _oauthSession = cf_api_session.GetOauthSessionByToken(FormsAppContext.Current, _accessToken, cf_api_session.PreLoadingMode.WithUser);
                if (_oauthSession == null)
                {
                    // No session matches the token; user stays null.
                    return false;
                }

                QuaraZo.EntityModels.IFormsEntities ctx = QuaraZo.EntityModels.EntityModelHelper.GetEntityContext(FormsAppContext.Current);
                // Example: with OAUTH_EXPIRED_DAYS at 14, a session last active 15 days ago fails
                // this test, is removed, and yields false; one last active 13 days ago is kept and
                // refreshed.
                if ((DateTime.UtcNow) > _oauthSession.cf_sessions.last_active.AddDays(InternalObjects.ApiAuthConstants.OAUTH_EXPIRED_DAYS))
                {
                    this.removeExpired(ctx, _oauthSession);
                    return false;
                }
                else
                {
                    _oauthSession.cf_sessions.last_active = DateTime.UtcNow;
                    ctx.SaveChanges();
                }
                user = _oauthSession.cf_sessions.cf_users;
                _oauthSession.cf_sessions.last_active = DateTime.UtcNow;
                FormsAppContext.Current.Commit();
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including a database error, is logged and ends as a failed check
                // with a null user.
                FormsLogger.LogException(e);
                user = null;
                return false;
            }
        }

        public cf_api_session AssignApiSession(cf_sessions session=null)
        {
            // A session cached by an earlier call, including one loaded by
            // CheckAndParseAuthentication, takes precedence over the session argument.
            if (this._oauthSession != null)
            {
                return this._oauthSession;
            }

            if (session == null)
            {
                this._oauthSession = cf_api_session.GetOauthSessionByToken(FormsAppContext.Current, this._accessToken, cf_api_session.PreLoadingMode.WithUser); 
            }
            else
            {
                // The new record takes its session id from the argument, the OAuth type, and the
                // token and id given to the constructor. It is cached before returning, so later
                // calls reuse it.
                this._oauthSession = new cf_api_session() { sess_id = session.id, api_type = ApiType.Oauth };
                this._oauthSession.oauth_id = this._oauthId;
                this._oauthSession.oauth_token = this._accessToken;
                this._oauthSession.Add(FormsAppContext.Current);
                return this._oauthSession;
            }
            return this._oauthSession;
        }

        /// <summary>
        /// clean up expired session
        /// </summary>
        protected virtual void removeExpired(QuaraZo.EntityModels.IFormsEntities db, cf_api_session apiSess)
        {
            db.cf_api_session.Remove(this._oauthSession);
            db.SaveChanges();
        }
    }
}
