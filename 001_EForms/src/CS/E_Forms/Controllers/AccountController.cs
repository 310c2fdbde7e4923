/*
 * Handles forms-based sign-in and sign-out for the web app and saves a few per-user display
 * settings. A local login goes through several steps: the GET LogIn shows the form, and the POST
 * LogIn validates the credentials through ObnevioMembership and audits the login. It then hands
 * off to SetCookieAndRedirect, which issues the forms auth cookie and stores session data. Most
 * actions first check FederatedAuthentication.WSFederationAuthenticationModule, because local
 * login is refused when WS-Federation is configured, while LfdsLogOff and Cleanup act only in that
 * mode. Every state change is persisted by calling FormsAppContext.Current.Commit() after the
 * repository or service calls.
 */
using System;
using System.IdentityModel.Services;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using Newtonsoft.Json;
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using E_Forms.Models;
using E_Forms.Models.ViewModels;
using Forms.Auditing.Service;
using Forms.Auditing.Event;
using QuaraZo.EntityModels;
using WebCommonCtrls;

namespace E_Forms.Controllers
{
    public class AccountController : _MasterController
    {
        //
        // GET: /Account/LogIn

        [LogActionFilter(CacheProfile = "StaticPage", VaryByParam = "*")]
        public ActionResult LogIn(string returnUrl = null)
        {
            // When WS-Federation is active, sign-in belongs to the federation issuer, so a request
            // for the local login page is rejected as improper and logged.
            if (FederatedAuthentication.WSFederationAuthenticationModule != null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.INPROPER_REQUEST);
            }
            // The form is shown only if at least one Forms database is registered; otherwise the
            // request fails before any view is rendered.
            if (cf_lfdb.GetFirstLfDb(FormsAppContext.Current) == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORMS_DB_AVAILABLE_FAILED);
            }
            ViewBag.returnUrl = returnUrl;
            return View();
        }

        public ActionResult LogOnAuthenticated(string returnUrl = null)
        {
            if (FederatedAuthentication.WSFederationAuthenticationModule != null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.INPROPER_REQUEST);
            }
            // Only a site-relative path is followed, for example "/Forms/5". A null value, a bare
            // "/", and values starting with "//" or "/\" are refused even if IsLocalUrl accepts
            // them, because browsers can treat those as a different host. Anything refused goes to
            // the Inbox.
            if (returnUrl != null && Url.IsLocalUrl(returnUrl) 
                && returnUrl.Length > 1 && returnUrl.StartsWith("/")
                && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\"))
            {
                return Redirect(returnUrl);
            }
            return RedirectToAction(nameof(HomeController.Inbox), "Home");
        }

        //
        // POST: /Account/LogIn

        [HttpPost]
        [ValidateInput(false)]
        public ActionResult LogIn(LogOnModel model, string returnUrl)
        {
            // The POST repeats both GET guards, because a form can be posted directly without
            // first loading the page.
            if (FederatedAuthentication.WSFederationAuthenticationModule != null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.INPROPER_REQUEST);
            }
            if (cf_lfdb.GetFirstLfDb(FormsAppContext.Current) == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORMS_DB_AVAILABLE_FAILED);
            }

            if (ModelState.IsValid)
            {
                #region Error handling
                // If forms authentication is switched off, no credential check is attempted; the
                // error is logged and the shared Error view is returned instead of the login form.
                if (!FormsAuthentication.IsEnabled)
                {
                    var ex = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FormsAuthProviderNotFound);
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                    var errorModel = new Error(ex.Message, "", true);
                    return View("Error", errorModel);
                }
                #endregion

                // The trimmed name is the one used for validation, the error messages, the audit
                // records and the cookie value.
                model.UserName = model.UserName.Trim();
                try
                {
                    // ValidateUser fills the model (SID, UserId, TenantId) and returns an
                    // authentication code. If it succeeds but the code is null, nothing is thrown
                    // and execution falls through to redisplay the form.
                    if (ObnevioMembership.ValidateUser(FormsAppContext.Current, model, out var authenticationCode))
                    {
                        if (authenticationCode != null)
                        {
                            _UserRepo.TryGetTimeZoneBySID(model.SID);
                            FormsSessionAuditingService.Current.AuditUserLogin(FormsAppContext.Current, model.UserId, authenticationCode, DateTime.UtcNow);
                            // The commit persists the session login audit before the audit event
                            // is recorded and before the cookie is issued.
                            FormsAppContext.Current.Commit();

                            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                            {
                                var user = _UserRepo.GetUserBySID(model.SID);
                                AuditEventExtension.Record(FormsAuditEventFactory.SessionLogin(Request.UserAgent, model.SID, 
                                    user.username, Request.UserHostAddress));
                            }

                            return SetCookieAndRedirect(model, authenticationCode, returnUrl);
                        }
                    }
                    else
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.LOGIN_FAIL);
                    }
                }
                catch (TenantRequiredException) { }
                catch (LFFormsException lfex)
                {
                    
                    var errorCode = lfex.GetErrorCode();
                    switch (errorCode)
                    {
                        // The three credential-mismatch codes share one message, so the page does
                        // not reveal whether the user name exists.
                        case FormsErrorCode.USER_NOT_FOUND:
                        case FormsErrorCode.LFRA_USER_NAME_PASSWORD_NO_MATCH:
                        case FormsErrorCode.LFRA_NO_USER_WITH_USERNAME:
                            if (model.UserName.Contains("@"))
                            {
                                //Show forgot password link if email is used as login name
                                ViewBag.forgotPassword = true;
                            }
                            ModelState.AddModelError("", FormsResource.Properties.Resources.STR_USERNAME_OR_PASSWORD_IS_WRONG);
                            break;
                        case FormsErrorCode.LFRA_ACCOUNT_NOT_READWRITE_NAMED_USER:
                            ModelState.AddModelError("", string.Format(FormsResource.Properties.Resources.STR_ACCOUNT_NOT_READWRITE_NAMED_USER, model.UserName));
                            break;
                        case FormsErrorCode.LFRA_AZURE_NO_B_AVAILABLE:
                            ModelState.AddModelError("", string.Format(FormsResource.Properties.Resources.STR_NO_CURRENT_LICENSE_AVALIABLE));
                            break;
                        case FormsErrorCode.LFRA_CONCURRENT_AVAILABLE_FAILED:
                            ModelState.AddModelError("", string.Format(FormsResource.Properties.Resources.ERR_READONLY_CONCURRENT_NO_ACCESS, model.UserName));
                            break;
                        default:
                            // Any other code is rewritten to LFRA_WEB_API_EXCEPTION, so the
                            // failure audit below records the generic code rather than the
                            // original one.
                            errorCode = FormsErrorCode.LFRA_WEB_API_EXCEPTION;
                            ModelState.AddModelError("", FormsResource.Properties.Resources.ERR_LOGIN_GENERIC);
                            break;
                    }

                    AuditEventExtension.RecordFailure(FormsAuditEventFactory.SessionLogin(Request.UserAgent, model.SID,
                        model.UserName, Request.UserHostAddress), errorCode);

                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, lfex.AddDataToError("User name", model.UserName));
                }
                catch (Exception ex)
                {
                    ModelState.AddModelError("", FormsResource.Properties.Resources.ERR_LOGIN_GENERIC);

                    AuditEventExtension.RecordFailure(FormsAuditEventFactory.SessionLogin(Request.UserAgent, model.SID,
                        model.UserName, Request.UserHostAddress), FormsErrorCode.LFRA_WEB_API_EXCEPTION);

                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex.AddDataToError("User name", model.UserName));
                }
            }

            // If we got this far, something failed, redisplay form
            ViewBag.returnUrl = returnUrl;
            return View(model);
        }

        /// <summary>
        /// NonAction keeps this helper from being routed as an action. It expects the model to have
        /// already been filled by a successful ValidateUser.
        /// </summary>
        [NonAction]
        private ActionResult SetCookieAndRedirect(LogOnModel model, string authenticationCode, string returnUrl)
        {
            //create authentication cookie
            FormsAuthentication.SetAuthCookie(model.SID + $"|{model.UserId}@{authenticationCode}{model.TenantId}_{model.UserName}", model.RememberMe);

            //save group list for shared connections
            if (FormsAppContext.Current.GroupSidList != null)
            {
                // The group SID list is serialized to JSON, encrypted, and stored against the
                // authentication code, so a later connection that shares this code can recover the
                // groups.
                cf_sessions.SetGroupSidByAuthCode(FormsAppContext.Current, authenticationCode, LFEncryptionProvider.Encrypt(JsonConvert.SerializeObject(FormsAppContext.Current.GroupSidList)));
                FormsAppContext.Current.Commit();
            }

            // The issued cookie value is also copied into session state under "AuthCookie".
            // ".LFFORMSAUTH" is the same name that Cleanup expires.
            if (Response.Cookies[".LFFORMSAUTH"] != null)
            {
                Session["AuthCookie"] = Response.Cookies[".LFFORMSAUTH"].Value;
            }

            // The cached role data is marked stale under the key SID plus tenant id, for example
            // "S1" + "2" = "S12", so roles are reloaded for the new login.
            LfFormsRoles.Current.SetDirty(model.SID + Convert.ToString(model.TenantId));         

            //redirect
            if (Url.IsLocalUrl(returnUrl) && returnUrl.Length > 1 && returnUrl.StartsWith("/")
                && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\"))
            {
                return Redirect(returnUrl);
            }
            else
            {
                return RedirectToAction(nameof(HomeController.Inbox), "Home");
            }
        }

        //
        // GET: /Account/LogOff
        public ActionResult LogOff()
        {
            // For an anonymous user nothing is torn down and the request just redirects to the
            // Inbox.
            if (HttpContext.User.Identity.IsAuthenticated)
            {
                ObnevioIdentity lfUser = (ObnevioIdentity)HttpContext.User.Identity;
                var authCode = ((QuaraZo.CommonUtils.ObnevioIdentity)HttpContext.User.Identity).AuthenticationCode;

                // The push-notification unregister looks the session up by auth code, so it runs
                // before TerminateConnection ends that session. It goes through IgnoreExceptions
                // so that a notification problem does not block logout.
                CommonUtility.IgnoreExceptions(() => new FormsModel.SharedContracts.PushNotificationServiceProxy(true).UnRegisterObnevioUser(FormsSessionManager.Sessions[FormsAppContext.Current, authCode], lfUser));
                FormsSessionManager.Sessions.TerminateConnection(FormsAppContext.Current, authCode);
                FormsAuthentication.SignOut();
                FormsSessionAuditingService.Current.AuditUserLogout(FormsAppContext.Current, lfUser.UserId, authCode, DateTime.UtcNow);

                AuditEventExtension.Record(FormsAuditEventFactory.SessionLogout(Request.UserAgent, lfUser.SID, lfUser.Name));

                // The user's concurrent license is released before the commit, so the seat is
                // persisted as free along with the logout audit.
                ClassicLicenseAllocation.Current.RemoveConcurrentLicense(lfUser.SID);
                FormsAppContext.Current.Commit();

                Session.Clear();
                Session.Abandon();

                // An empty HttpOnly ASP.NET_SessionId cookie replaces the abandoned session's id
                // on the client.
                var cookie2 = new HttpCookie("ASP.NET_SessionId", string.Empty);
                cookie2.HttpOnly = true;
                Response.Cookies.Add(cookie2);

                if (FederatedAuthentication.WSFederationAuthenticationModule != null)
                {
                    var identity = HttpContext.User.Identity as ObnevioIdentity;
                    if (identity != null)
                    {
                        LfdsHelper.Current.RemoveFromOpenedSessions(identity.Claims);
                    }
                    if (Request != null && Request.Url != null && Url != null)
                    {
                        var module = FederatedAuthentication.WSFederationAuthenticationModule;
                        var signOutAddress = WSFederationAuthenticationModule.GetFederationPassiveSignOutUrl(module.Issuer, module.Realm, null);
                        var baseApp = string.Format("{0}://{1}{2}", Request.Url.Scheme, Request.Url.Authority, Url.Content("~"));
                        WSFederationAuthenticationModule.FederatedSignOut(new Uri(signOutAddress), new Uri(baseApp));
                    }

                    // An empty result is returned because FederatedSignOut has already taken over
                    // the response.
                    return new EmptyResult();
                }
            }

            return RedirectToAction(nameof(HomeController.Inbox), "Home");
        }

        /// <summary>
        /// This is the federated-only sign-out: it clears the opened-session claims and ASP.NET
        /// session and then signs out at the issuer. Unlike LogOff, it does not terminate the Forms
        /// connection, audit, or release a license. Without federation it does nothing.
        /// </summary>
        public ActionResult LfdsLogOff()
        {
            if (FederatedAuthentication.WSFederationAuthenticationModule != null)
            {
                var identity = HttpContext.User.Identity as ObnevioIdentity;
                if (identity != null)
                {
                    LfdsHelper.Current.RemoveFromOpenedSessions(identity.Claims);
                }
                Session.Clear();
                Session.Abandon();

                var cookie2 = new HttpCookie("ASP.NET_SessionId", string.Empty);
                cookie2.HttpOnly = true;
                Response.Cookies.Add(cookie2);

                var module = FederatedAuthentication.WSFederationAuthenticationModule;
                var signOutAddress = WSFederationAuthenticationModule.GetFederationPassiveSignOutUrl(module.Issuer, module.Realm, null);
                var baseApp = string.Format("{0}://{1}{2}", Request.Url.Scheme, Request.Url.Authority, Url.Content("~"));
                WSFederationAuthenticationModule.FederatedSignOut(new Uri(signOutAddress), new Uri(baseApp));
            }
            return new EmptyResult();
        }

        /// <summary>
        /// Cleanup signs out of the federation module locally and terminates the Forms connection.
        /// It then clears the session and blanks both the session-id and forms-auth cookies.
        /// </summary>
        public ActionResult Cleanup()
        {
            if (FederatedAuthentication.WSFederationAuthenticationModule != null)
            {
                FederatedAuthentication.WSFederationAuthenticationModule.SignOut(true);
                // This cast assumes the current identity is an ObnevioIdentity that carries the
                // authentication code.
                var authCode = ((QuaraZo.CommonUtils.ObnevioIdentity)HttpContext.User.Identity).AuthenticationCode;
                FormsSessionManager.Sessions.TerminateConnection(FormsAppContext.Current, authCode);
                Session.Clear();
                Session.Abandon();

                var cookie2 = new HttpCookie("ASP.NET_SessionId", string.Empty);
                cookie2.HttpOnly = true;
                Response.Cookies.Add(cookie2);

                cookie2 = new HttpCookie(".LFFORMSAUTH", string.Empty);
                cookie2.HttpOnly = true;
                // Setting the expiry to yesterday makes the browser delete the .LFFORMSAUTH
                // cookie. Set replaces any existing response entry with that name.
                cookie2.Expires = DateTime.UtcNow.AddDays(-1);
                Response.Cookies.Set(cookie2);
            }
            return new EmptyResult();
        }

        public ActionResult TOS()
        {
            return View();
        }

        #region Save settings
        /// <summary>
        /// Each settings action reads the caller's SID from the identity, updates that user's
        /// record, and commits; nothing is returned.
        /// </summary>
        [HttpPost]
        [ActionName("SetColumnWidth")]
        [MVCValidateAntiForgeryToken]
        public void SetColumnWidthOfGrid(int gridType, string widthStr)
        {
            var sid = ((ObnevioIdentity)HttpContext.User.Identity).SID;
            // The integer gridType is cast straight to ColumnWidthType, and widthStr is passed
            // through unparsed.
            _UserRepo.GetUserBySID(sid).SetColumnWidthOfGrid(widthStr, (ColumnWidthType)gridType);
            FormsAppContext.Current.Commit();
        }

        [HttpPost]
        [ActionName("SetFavoriteView")]
        [MVCValidateAntiForgeryToken]
        public void SetFavoriteView(int viewId, bool favorite)
        {
            var sid = ((ObnevioIdentity)HttpContext.User.Identity).SID;
            // The view id is stored as a string. true marks the view as a favorite with SetStatus,
            // and false removes it with RemoveFavorite.
            _UserRepo.GetUserBySID(sid).UpdateFavViewStatus(Convert.ToString(viewId), favorite ? ActionForFavoriteStatus.SetStatus : ActionForFavoriteStatus.RemoveFavorite);
            FormsAppContext.Current.Commit();
        }

        [HttpPost]
        [ActionName("SetShowPMPalette")]
        [MVCValidateAntiForgeryToken]
        public void SetShowPaletteOfProcessModelerPerBP(int showPalette)
        {
            var sid = ((ObnevioIdentity)HttpContext.User.Identity).SID;
            // The integer showPalette is handed to the user record as is.
            _UserRepo.GetUserBySID(sid).SetShowPaletteOfProcessModeler(showPalette);
            FormsAppContext.Current.Commit();
        } 
        #endregion
    }
}
