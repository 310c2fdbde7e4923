// Stand-in for System.IdentityModel.Services (WS-Federation sign-in), which Mono 6.8 does not ship: only the members the
// web application calls. No WS-Federation identity provider can be had here; the module is found only where the
// application registers it, as the real library finds it.
using System.Reflection;
using System.Web;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyFileVersion("4.0.0.0")]

namespace System.IdentityModel.Services
{
    public static class FederatedAuthentication
    {
        /// <summary>The WS-Federation module the application registers (httpModules), or null where it registers none.</summary>
        public static WSFederationAuthenticationModule WSFederationAuthenticationModule
        {
            get
            {
                HttpApplication app = HttpContext.Current?.ApplicationInstance;
                if (app == null)
                {
                    return null;
                }
                foreach (string name in app.Modules.AllKeys)
                {
                    if (app.Modules[name] is WSFederationAuthenticationModule module)
                    {
                        return module;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>Signs users in through a WS-Federation identity provider (its <see cref="Issuer"/>).</summary>
    public class WSFederationAuthenticationModule : IHttpModule
    {
        /// <summary>The identity provider's sign-in address.</summary>
        public string Issuer { get; set; }

        /// <summary>The relying party's identifier the identity provider knows this application by.</summary>
        public string Realm { get; set; }

        public void Init(HttpApplication context)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>Sends the browser to the identity provider's sign-in, to come back to <paramref name="returnUrl"/>.</summary>
        public void RedirectToIdentityProvider(string uniqueId, string returnUrl, bool persist)
        {
            string url = Issuer + "?wa=wsignin1.0&wtrealm=" + HttpUtility.UrlEncode(Realm) + "&wctx=" + HttpUtility.UrlEncode("rm=" + (persist ? 1 : 0) + "&id=" + uniqueId + "&ru=" + returnUrl);
            HttpContext.Current.Response.Redirect(url, false);
        }
    }
}

namespace System.IdentityModel.Services.Configuration
{
    /// <summary>The WS-Federation settings of the application (identityConfiguration, federationConfiguration).</summary>
    public class FederationConfiguration
    {
        public string Name { get; set; }
    }
}
