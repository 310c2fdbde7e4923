/*
 * Renders a reCAPTCHA control, with the "custom" theme and the given key pair, into an HTML string
 * by writing it through an HtmlTextWriter that wraps a StringWriter.
 */
using System.IO;
using System.Web;
using System.Web.UI;
using Recaptcha;

namespace E_Forms.Classes
{
  public static class ReCaptchaHelpers
  {
    public static string GenerateCaptcha(string PublicKey,string PrivateKey)
    {
      RecaptchaControl recaptchaControl = new RecaptchaControl();
      recaptchaControl.ID = "recaptcha";
      recaptchaControl.Theme = "custom";
      recaptchaControl.PublicKey = PublicKey;
      recaptchaControl.PrivateKey = PrivateKey;
      using (var htmlWriter = new HtmlTextWriter(new StringWriter()))
      {
        recaptchaControl.RenderControl(htmlWriter);
        // InnerWriter is the StringWriter, so ToString returns the markup that RenderControl
        // wrote.
        return htmlWriter.InnerWriter.ToString();
      }
    }
  }
}
