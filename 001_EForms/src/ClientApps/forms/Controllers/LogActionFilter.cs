/*
 * Gates every MVC action behind setup, license, database-version and sign-in checks, and passes
 * output caching on to the donut cache base class. On the way out it compresses successful
 * responses with deflate or gzip. OnActionExecuting picks the first failing condition and sets a
 * replacement result. An unauthenticated request sets LogonCheck, which makes the later phases
 * skip the base cache calls when only a CacheProfile is set. OnResultExecuted clears the flag at
 * the end of each request.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;
using DevTrends.MvcDonutCaching;

namespace E_Forms.Controllers
{
    public class LogActionFilter : DonutOutputCacheAttribute
    {
        /// <summary>
        /// Set to true only when OnActionExecuting rejects an unauthenticated request. Cleared at
        /// the end of OnResultExecuted.
        /// </summary>
        public bool LogonCheck = false;

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Browsers flagged as unsupported skip every check below, and the base cache call too.
            if (HttpContext.Current.Items.Contains("IsUnSupportedBrowser") && (bool)HttpContext.Current.Items["IsUnSupportedBrowser"])
            {
                return;
            }
            // Only the first failing condition in this chain sets Result. The method does not
            // return here, so the sign-in checks below can still replace that result.
            if (!_MasterController.ConfigYet)
            {
                filterContext.Result = ((_MasterController)filterContext.Controller).ConfigNotYet();
            }
            else if (!_MasterController.ValidLic)
            {
                filterContext.Result = ((_MasterController)filterContext.Controller).InvalidLicense();
            }
            else if (_MasterController.IsSupportedDBVersion == null || !_MasterController.IsSupportedDBVersion.Value)
            {
                filterContext.Result = ((_MasterController)filterContext.Controller).DBVersionNotSupported();
            }
            else if (_MasterController.DbUpgStepVer != 0 || _MasterController.DbMigStepVer != 0)
            {
                // The higher check runs first, so it wins on mixed values. For example,
                // DbUpgStepVer 5 against SchemaUpgradeStep 4 gives MismatchVersionHigher even if
                // DbMigStepVer is lower. When both values match exactly, no result is set.
                if (_MasterController.DbUpgStepVer > InstallProperty.SchemaUpgradeStep || _MasterController.DbMigStepVer > InstallProperty.MigrateStep)
                {
                    filterContext.Result = ((_MasterController)filterContext.Controller).MismatchVersionHigher();
                }
                else if (_MasterController.DbUpgStepVer < InstallProperty.SchemaUpgradeStep || _MasterController.DbMigStepVer < InstallProperty.MigrateStep)
                {
                    filterContext.Result = ((_MasterController)filterContext.Controller).MismatchVersionLower();
                }
            }

            // Fills in the lang route value from the Name of the session culture, for example
            // "en-US", when the route has none.
            if (!filterContext.RouteData.Values.ContainsKey("lang"))
            {
                filterContext.RouteData.Values.Add("lang", ((System.Globalization.CultureInfo)HttpContext.Current.Session["Culture"]).Name);
            }

            //
            // Check if the control requires no auth (typically for error page)
            //
            var isReqAuth = filterContext.RouteData.Values["ReqAuth"] == null || Boolean.Parse((string)(filterContext.RouteData.Values["ReqAuth"]));
            if (HttpContext.Current.User.Identity.IsAuthenticated)
            {
                ObnevioIdentity li = HttpContext.Current.User.Identity as ObnevioIdentity;
                // When cookiesbgonplz returns true for the current app context, the user is sent
                // to the login page even though they are authenticated. The current path and query
                // go along as returnUrl.
                if (li != null && li.cookiesbgonplz(FormsAppContext.Current))
                {
                    string path = System.Web.HttpUtility.UrlEncode(HttpContext.Current.Request.Url.PathAndQuery);
                    filterContext.Result = new RedirectResult("~/account/login?returnUrl=" + path);
                    return;

                }
            }
            if (!HttpContext.Current.User.Identity.IsAuthenticated & isReqAuth)
            {
                // AJAX callers get an exception instead of a redirect.
                if (filterContext.HttpContext.Request.IsAjaxRequest())
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserIsNotLogon);
                }
                else
                {
                    if (System.IdentityModel.Services.FederatedAuthentication.WSFederationAuthenticationModule != null)
                    {
                        string realm = string.Format("{0}://{1}{2}", HttpContext.Current.Request.Url.Scheme, HttpContext.Current.Request.Url.Authority, HttpContext.Current.Request.Url.PathAndQuery);
                        realm = realm.TrimEnd(new char[] { '/' }) + "/";

                        // EmptyResult stops the action from running while the WS-Federation module
                        // issues its own redirect.
                        filterContext.Result = new EmptyResult();
                        System.IdentityModel.Services.FederatedAuthentication.WSFederationAuthenticationModule.RedirectToIdentityProvider(
                            Guid.NewGuid().ToString(), realm, false);
                    }
                    else
                    {
                        string path = System.Web.HttpUtility.UrlEncode(HttpContext.Current.Request.Url.PathAndQuery);
                        filterContext.Result = new RedirectResult("~/account/login?returnUrl=" + path);
                    }
                }

                LogonCheck = true;
                return;
            }
            // With Duration -1 and no CacheProfile, the base output cache is never called.
            if (Duration != -1 || !String.IsNullOrEmpty(CacheProfile))
                base.OnActionExecuting(filterContext);
                
        }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            // A nonzero Duration always reaches the base class. A cache profile alone is skipped
            // after a rejected sign-in.
            if (Duration != -1 || (!String.IsNullOrEmpty(CacheProfile) && !LogonCheck))
                base.OnActionExecuted(filterContext);
        }

        public override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            if (Duration != -1 || (!String.IsNullOrEmpty(CacheProfile) && !LogonCheck))
                base.OnResultExecuting(filterContext);
        }

        public override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            if (Duration != -1 || (!String.IsNullOrEmpty(CacheProfile) && !LogonCheck))
                base.OnResultExecuted(filterContext);

            var response = filterContext.HttpContext.Response;

            //
            // GZip / deflate content (posted as filtered response)
            //
            if (filterContext.Exception == null && response.Filter != null && response.StatusCode == 200)
            {
                #region NO-CACHE SUPPORT

                string noCache = filterContext.HttpContext.Request.Headers["Cache-Control"];

                if (String.Compare(noCache, "no-cache", true) == 0)
                {
                    response.AppendHeader("Cache-Control", noCache);
                    response.AppendHeader("Pragma", noCache);
                    response.Expires = -1;
                }

                #endregion

                #region GZIP & DEFLATE SUPPORT

                string acceptedEncoding = filterContext.HttpContext.Request.Headers["Accept-Encoding"];

                if (String.IsNullOrEmpty(acceptedEncoding))
                    return;

                acceptedEncoding = acceptedEncoding.ToLowerInvariant();

                // Deflate is chosen over gzip when the client lists both. Matching is by
                // substring, so any header containing "deflate" counts.
                if (acceptedEncoding.Contains("deflate"))
                {
                    response.AppendHeader("Content-encoding", "deflate");
                    response.Filter = new DeflateStream(response.Filter, CompressionMode.Compress);
                }
                else if (acceptedEncoding.Contains("gzip"))
                {
                    response.AppendHeader("Content-encoding", "gzip");
                    response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
                }

                #endregion
            }

            // The flag is reset here, so the next request through this attribute starts with
            // LogonCheck set to false.
            LogonCheck = false;
        }
    }
}
