/*
 * Handles sign-in for external applications, over HTTPS only. The GET action checks the app id,
 * the secret and an absolute return URL against a stored consumer record. If the caller is already
 * signed in, it reuses that user's session, registers an API session bound to the consumer, and
 * redirects with the session's authentication code appended as a token. Otherwise it shows a login
 * form. The POST action checks the credentials, sets the forms-auth cookie, finds the session by
 * its code, and does the same registration and redirect. On failure it shows the form again for
 * web consumers and returns a JSON false pair for others.
 */
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using E_Forms.Models.ViewModels;
using E_Forms.WebApi.InternalObjects;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Forms.Persistence.EntityFramework.Repositories;
using FormsResource.Properties;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using E_Forms.WebCommonCtrlOverrides;

namespace E_Forms.Controllers
{
    [RequireHttps]
    public class ApiAuthenticationController : Controller
    {
        private IUserRepository _userRepo;
        /// <summary>
        /// Creates the repository on first access and reuses it for the rest of this controller
        /// instance.
        /// </summary>
        private IUserRepository _UserRepo
        {
            get
            {
                if(_userRepo==null)
                {
                    _userRepo = new UserRepository(FormsAppContext.Current);
                }
                return _userRepo;
            }
        }

        public ActionResult OAuthLogin(string returnUrl, string appId, string appSecret)
        {
            // Rejects the request before any database lookup; requiring an absolute returnUrl also
            // means GenerateUrl will not return null later in this action.
            if(string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appSecret) || !Uri.IsWellFormedUriString(returnUrl, UriKind.Absolute))
            {
                ViewBag.errMsg = "The authentication request is invalid";
                return View("OAuthError");
            }

            var oauth = cf_api_oauth.GetOAuthByConsumerId(FormsAppContext.Current, appId);
            // The stored secret is encrypted, so it is decrypted and compared with the plain value
            // supplied; an unknown consumer and a wrong secret both get the same message.
            if (oauth == null || appSecret != LFEncryptionProvider.Decrypt(oauth.consumer_secret))
            {
                ViewBag.errMsg = "The application is not accepted by Obnevio";
                return View("OAuthError");
            }
            IPrincipal user = System.Web.HttpContext.Current.User;
            if (user != null && user.Identity.IsAuthenticated)
            {
                //logined already, generate the authentication code for the current session
                var userId = ((ObnevioIdentity)user.Identity).UserId;
                // Both casts assume the identity is an ObnevioIdentity; any other authenticated
                // identity type makes them throw InvalidCastException.
                var tenantId = ((ObnevioIdentity)user.Identity).TenantId;
                var sesssion = FormsSessionManager.Sessions.GetSession(_UserRepo.GetSingleUserById(userId), tenantId, string.Empty);
                var authCode = sesssion.AuthenticationCode;
                // Binds the session's authentication code to this consumer's oauth_id; the
                // redirect token is that same code.
                FormsSessionManager.Sessions.CreateApiSession(sesssion, new OauthAuthentication(authCode, oauth.oauth_id), true);
                return Redirect(GenerateUrl(returnUrl, authCode, oauth.consumer_type));
            }
            else
            {
                // The model carries the return URL, consumer id and display name so the form view
                // can render them.
                var model = new ApiAuthenModel();
                model.ReturnUrl = returnUrl;
                model.OAuthID = oauth.oauth_id;
                model.AppName = oauth.consumer_name;
                return View(model);
            }
        }

        [HttpPost]
        public ActionResult OAuthLogin(ApiAuthenModel model, string returnUrl, int oauthId, ConsumerType type)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    string authcode = null;
                    // Returns whether the credentials are valid and outputs the authentication
                    // code; a true result without a code is turned into an exception, so the
                    // generic catch logs it and adds it as a model error.
                    var user = ObnevioMembership.ValidateUser(model, out authcode);
                    if (user)
                    {
                        if (authcode == null)
                        {
                            throw new Exception("Authentication fail");
                        }
                        SetCookies(model, authcode);
                        // The stored session row supplies the user and tenant used to get the live
                        // session for the new code.
                        var l_session = cf_sessions.GetByAuthCode(FormsAppContext.Current, authcode);
                        var sesssion = FormsSessionManager.Sessions.GetSession(l_session.cf_users, l_session.tenant_id, string.Empty);
                        var authCode = sesssion.AuthenticationCode;
                        FormsSessionManager.Sessions.CreateApiSession(sesssion, new OauthAuthentication(authCode, oauthId), true);
                        return Redirect(GenerateUrl(returnUrl, authCode, type));
                    }
                    else
                    {
                        ViewBag.errMsg = "Authentication fail";
                        return View("OAuthError", model);
                    }
                }
                catch (TenantRequiredException)
                {
                    // Leave if Net/Azure/UserDB Tenant Required, allow user to select their tenant
                }
                catch (Exception e)
                {
                    // The forgot-password hint appears only when the message equals the
                    // wrong-credentials resource text and the user name contains "@".
                    if (e.Message == Resources.STR_USERNAME_OR_PASSWORD_IS_WRONG && model.UserName.Contains("@"))
                    {
                        ViewBag.forgotPassword = true;
                    }
                    FormsLogger.LogException(e, EventLogEntryType.Error, string.Format(Resources.STR_USER_NAME1, model.UserName));
                    ModelState.AddModelError("", e.Message);
                }
            }

            // Reached when the model is invalid, a tenant must be chosen, or an exception was
            // caught. The consumer name is read again from oauthId because only the id is posted.
            if (type == ConsumerType.Web)
            {
                model.ReturnUrl = returnUrl;
                model.OAuthID = oauthId;
                model.AppName = cf_api_oauth.GetOAuthById(FormsAppContext.Current, oauthId).consumer_name;
                return View(model);
            }
            else
            {
                return Json(new System.Collections.Generic.KeyValuePair<bool, string>(false, string.Empty));
            }
        }

        private void SetCookies(ApiAuthenModel model, string authcode)
        {

            // Try and set the users time zone. Log errors.
            _UserRepo.TryGetTimeZoneBySID(model.SID);

            // Packs SID, user id, code, tenant id and user name into the cookie name; SID "S-1",
            // id 7, code "abc", tenant 3 and name "ann" give "S-1|7@abc3_ann".
            var cookieValue = model.SID + "|" + model.UserId + "@" + authcode + model.TenantId + "_" + model.UserName;
            FormsAuthentication.SetAuthCookie(cookieValue, model.RememberMe);

            // For session out of process, need to save authCookie in session so apps can save the new cookie in .config
            if (Response.Cookies.Get(".LFFORMSAUTH") != null)
            {
                // Reads back the cookie that SetAuthCookie just added; if the forms cookie is
                // configured under another name, nothing is stored.
                Session["AuthCookie"] = Response.Cookies.Get(".LFFORMSAUTH").Value;
            }
        }

        private string GenerateUrl(string url, string authcode, ConsumerType type)
        {
            if(!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                return null;
            }
            if(string.IsNullOrWhiteSpace(new Uri(url).Query))
            {
                return url + "?" + "&token=" + authcode;
            }
            else
            {
                return url + "&" + "token=" + authcode;
            }
        }

    }
}
