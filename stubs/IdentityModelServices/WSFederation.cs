// Stand-in for System.IdentityModel.Services (Windows Identity Foundation), which Mono does not ship: the WS-Federation
// authentication module and FederatedAuthentication, the members the web application calls. A WS-Federation identity
// provider (the directory server's sign-in service) is not rebuilt: the module is in force only where the configuration
// registers it as an HTTP module, with the identity provider's address (Issuer) and this application's realm (Realm);
// it then sends the browser to that address to sign in and out with the protocol's passive requests.
using System.Web;

namespace System.IdentityModel.Services
{
    /// <summary>The application's federated authentication modules.</summary>
    public static class FederatedAuthentication
    {
        /// <summary>The WS-Federation module the application registered, or null where none is.</summary>
        public static WSFederationAuthenticationModule WSFederationAuthenticationModule
        {
            get
            {
                HttpApplication application = HttpContext.Current == null ? null : HttpContext.Current.ApplicationInstance;
                if (application == null)
                {
                    return null;
                }
                foreach (string name in application.Modules.AllKeys)
                {
                    var module = application.Modules[name] as WSFederationAuthenticationModule;
                    if (module != null)
                    {
                        return module;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>Signs the users in and out through a WS-Federation identity provider (passive requests).</summary>
    public class WSFederationAuthenticationModule : IHttpModule
    {
        /// <summary>The address of the identity provider.</summary>
        public string Issuer { get; set; }

        /// <summary>This application's realm at the identity provider.</summary>
        public string Realm { get; set; }

        public void Init(HttpApplication context)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>Sends the browser to the identity provider to sign in, coming back to <paramref name="returnUrl"/>.</summary>
        public void RedirectToIdentityProvider(string uniqueId, string returnUrl, bool persist)
        {
            HttpContext.Current.Response.Redirect(Issuer + "?wa=wsignin1.0&wtrealm=" + HttpUtility.UrlEncode(Realm)
                + "&wctx=" + HttpUtility.UrlEncode(returnUrl) + "&wct=" + HttpUtility.UrlEncode(uniqueId), false);
        }

        /// <summary>Ends the sign-in of this application (its session cookie), without asking the identity provider.</summary>
        public virtual void SignOut(bool isIPRequest)
        {
            HttpContext.Current.Response.Cookies.Add(new HttpCookie("FedAuth", string.Empty) { Expires = DateTime.UtcNow.AddDays(-1), HttpOnly = true });
        }

        /// <summary>The identity provider's address that signs the user out, then sends the browser to <paramref name="replyUrl"/>.</summary>
        public static string GetFederationPassiveSignOutUrl(string issuer, string realm, string replyUrl)
        {
            string url = issuer + "?wa=wsignout1.0&wtrealm=" + HttpUtility.UrlEncode(realm);
            return string.IsNullOrEmpty(replyUrl) ? url : url + "&wreply=" + HttpUtility.UrlEncode(replyUrl);
        }

        /// <summary>Sends the browser to the identity provider's sign-out address, coming back to <paramref name="replyUrl"/>.</summary>
        public static void FederatedSignOut(Uri signOutUrl, Uri replyUrl)
        {
            string url = signOutUrl.AbsoluteUri;
            if (replyUrl != null)
            {
                url += (url.Contains("?") ? "&" : "?") + "wreply=" + HttpUtility.UrlEncode(replyUrl.AbsoluteUri);
            }
            HttpContext.Current.Response.Redirect(url, false);
        }
    }
}
