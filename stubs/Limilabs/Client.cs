// Stand-in for Limilabs Mail.dll (Limilabs.Client), which no package registry here serves: the members the
// routing engine's email approval calls. Errors of the server or of the connection to it are ServerExceptions.
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Limilabs.Client
{
    /// <summary>The server refused a command, or could not be reached.</summary>
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
        public ServerException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The server's certificate, for the client's owner to accept (<see cref="IsValid"/>) or not.</summary>
    public class ServerCertificateValidateEventArgs : EventArgs
    {
        public ServerCertificateValidateEventArgs(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Certificate = certificate;
            Chain = chain;
            SslPolicyErrors = sslPolicyErrors;
            IsValid = sslPolicyErrors == SslPolicyErrors.None;
        }

        public X509Certificate Certificate { get; }
        public X509Chain Chain { get; }
        public SslPolicyErrors SslPolicyErrors { get; }
        public bool IsValid { get; set; }
    }

    /// <summary>The protocols an SSL connection may use.</summary>
    public class SSLConfiguration
    {
        public SslProtocols EnabledSslProtocols { get; set; } = SslProtocols.Tls12;
    }
}
