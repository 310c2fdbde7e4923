using System;

namespace E_Forms.Controllers
{
    public partial class BusinessProcessController
    {
        /// <summary>Whether <paramref name="url"/> is an address a webhook service task can call: an absolute http or https URL.</summary>
        public static bool validateWH(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
