// Stand-in for Recaptcha.RecaptchaControl of the reCAPTCHA library for ASP.NET (Recaptcha.dll), which no
// package registry here serves: the control renders the markup that loads the challenge for its public key.
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Recaptcha
{
    /// <summary>
    /// The reCAPTCHA challenge: its options script, the challenge script for the site's public key and, for
    /// browsers without scripts, the challenge frame with the fields the form posts back.
    /// </summary>
    public class RecaptchaControl : WebControl
    {
        private const string ApiServer = "https://www.google.com/recaptcha/api";

        /// <summary>The site's public key that the challenge is asked for.</summary>
        public string PublicKey { get; set; }

        /// <summary>The site's private key, with which the server verifies the answer.</summary>
        public string PrivateKey { get; set; }

        /// <summary>The challenge's theme ("red", "white", "blackglass", "clean" or "custom").</summary>
        public string Theme { get; set; } = "red";

        protected override void Render(HtmlTextWriter writer)
        {
            string key = HttpUtility.UrlEncode(PublicKey);
            writer.Write("<script type=\"text/javascript\">var RecaptchaOptions = {{theme : '{0}', tabindex : {1}}};</script>",
                HttpUtility.JavaScriptStringEncode(Theme), TabIndex);
            writer.Write("<script type=\"text/javascript\" src=\"{0}/challenge?k={1}\"></script>", ApiServer, key);
            writer.Write("<noscript><iframe src=\"{0}/noscript?k={1}\" width=\"500\" height=\"300\" frameborder=\"0\"></iframe><br/>", ApiServer, key);
            writer.Write("<textarea name=\"recaptcha_challenge_field\" rows=\"3\" cols=\"40\"></textarea>");
            writer.Write("<input name=\"recaptcha_response_field\" value=\"manual_challenge\" type=\"hidden\"/></noscript>");
        }
    }
}
