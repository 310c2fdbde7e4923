using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using QuaraZo.CommonUtils;

namespace WebCommonCtrls
{
    /// <summary>The server certificate check of the web application's own HTTPS calls (to a Forms server).</summary>
    public static class SSLValidation
    {
        /// <summary>
        /// Accepts the server's certificate when it checks (trusted chain, matching name, in date); a certificate that
        /// does not is refused, and why is logged.
        /// </summary>
        public static bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            FormsLoggingService.Current.LogInfo("Server certificate " + (certificate == null ? "(none)" : certificate.Subject) + " refused: " + sslPolicyErrors, "SSLValidation");
            return false;
        }
    }
}
