using System;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using QuaraZo.CommonUtils;

namespace E_Forms.Controllers
{
    /// <summary>
    /// Base of the application's MVC controllers: the state of the installation that every page checks before it
    /// runs (configured, licensed), the licence's features, and the helpers the controllers share.
    /// </summary>
    public abstract partial class _MasterController : Controller
    {
        private static readonly Regex MobileUserAgentPattern = new Regex(
            "android|iphone|ipod|ipad|blackberry|iemobile|windows phone|opera mini|mobile",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The licence's features, read once from the licence file (see <see cref="StaticLicenseFeatures"/>).
        /// </summary>
        public static LicenseFeatures GlobalLicenseFeatures
        {
            get { return StaticLicenseFeatures.GetLicenseFeatures(); }
        }

        /// <summary>The signed-in user's time zone (the one of his settings).</summary>
        protected TimeZoneInfo GetTimeZone()
        {
            return new E_Forms.Infrastructure.Security.LfFormsUser(E_Forms.Infrastructure.FormsAppContext.Current).GetTimeZone();
        }

        /// <summary>Whether the installation holds a valid licence.</summary>
        public static bool ValidLic
        {
            get { return GlobalLicenseFeatures.IsValid; }
        }

        /// <summary>Whether the installation is configured: the configuration names the forms database.</summary>
        public static bool ConfigYet
        {
            get
            {
                var connection = ConfigurationManager.ConnectionStrings["FormsEntities"];
                return connection != null && !String.IsNullOrEmpty(connection.ConnectionString);
            }
        }

        /// <summary>
        /// Whether the user asked for the desktop pages on a mobile device (query <c>forceDesktop=true</c>, kept in
        /// the session for the following requests).
        /// </summary>
        protected bool ForceDesktopPage
        {
            get
            {
                bool force;
                if (Boolean.TryParse(Request.QueryString["forceDesktop"], out force) && Session != null)
                {
                    Session["ForceDesktopPage"] = force;
                }
                return Session != null && Session["ForceDesktopPage"] is bool && (bool)Session["ForceDesktopPage"];
            }
        }

        /// <summary>Whether the request comes from a phone or tablet browser.</summary>
        protected bool IsMobileUserAgent
        {
            get
            {
                var userAgent = Request.UserAgent;
                return (Request.Browser != null && Request.Browser.IsMobileDevice)
                    || (!String.IsNullOrEmpty(userAgent) && MobileUserAgentPattern.IsMatch(userAgent));
            }
        }

        /// <summary>Answers with JSON text the caller has serialized.</summary>
        protected ContentResult JsonContent(string json)
        {
            return Content(json, "application/json", System.Text.Encoding.UTF8);
        }

        /// <summary>The page shown while the installation is not configured yet.</summary>
        [NonAction]
        public ActionResult ConfigNotYet()
        {
            return InstallationStatus("ConfigNotYet");
        }

        /// <summary>The page shown when the installation holds no valid licence.</summary>
        [NonAction]
        public ActionResult InvalidLicense()
        {
            return InstallationStatus("InvalidLicense");
        }

        /// <summary>The page shown when the database's version is not one this release supports.</summary>
        [NonAction]
        public ActionResult DBVersionNotSupported()
        {
            return InstallationStatus("DBVersionNotSupported");
        }

        /// <summary>The page shown when the database was upgraded by a newer release than this one.</summary>
        [NonAction]
        public ActionResult MismatchVersionHigher()
        {
            return InstallationStatus("MismatchVersionHigher");
        }

        /// <summary>The page shown when the database has not been upgraded to this release yet.</summary>
        [NonAction]
        public ActionResult MismatchVersionLower()
        {
            return InstallationStatus("MismatchVersionLower");
        }

        /// <summary>
        /// One of the installation status pages (Views/Shared/{name}.cshtml), answered with 503 so that no cache
        /// keeps it.
        /// </summary>
        private ActionResult InstallationStatus(string viewName)
        {
            Response.StatusCode = 503;
            Response.TrySkipIisCustomErrors = true;
            return View(viewName);
        }
    }
}
