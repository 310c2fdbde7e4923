using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Identity.Client;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.Microsoft365OAuth2
{
    /// <summary>
    /// Gets OAuth 2.0 access tokens of a Microsoft 365 tenant for the approval mailbox (IMAP with XOAUTH2), as the
    /// tenant's registered application (client credentials). The tokens are kept in a cache given as text, which the
    /// caller keeps between runs.
    /// </summary>
    public class OAuth2Client
    {
        /// <summary>The scope of Exchange Online's IMAP access for an application.</summary>
        private const string ExchangeScope = "https://outlook.office365.com/.default";

        private readonly IConfidentialClientApplication _Application;
        private string _TokenCache;

        public OAuth2Client(string clientId, string clientSecret, string tenantId, string redirectUri, string tokenCache)
        {
            ConfidentialClientApplicationBuilder builder = ConfidentialClientApplicationBuilder.Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(AzureCloudInstance.AzurePublic, tenantId);
            if (!string.IsNullOrEmpty(redirectUri))
            {
                builder = builder.WithRedirectUri(redirectUri);
            }
            _Application = builder.Build();
            _TokenCache = tokenCache;
            _Application.AppTokenCache.SetBeforeAccess(args =>
            {
                if (!string.IsNullOrEmpty(_TokenCache))
                {
                    args.TokenCache.DeserializeMsalV3(Convert.FromBase64String(_TokenCache));
                }
            });
            _Application.AppTokenCache.SetAfterAccess(args =>
            {
                if (args.HasStateChanged)
                {
                    _TokenCache = Convert.ToBase64String(args.TokenCache.SerializeMsalV3());
                }
            });
        }

        /// <summary>A client of the approval mailbox's application as the e-mail settings give it (the secret is stored encrypted).</summary>
        public OAuth2Client(EmailParam emailParam)
            : this(emailParam.ApprovalClientId, LFEncryptionProvider.Decrypt(emailParam.ApprovalClientSecret), emailParam.ApprovalTenantId, null, emailParam.ApprovalTokenCache)
        {
        }

        /// <summary>
        /// An access token for the scopes (from the cache while it is valid): the token cache as it is now, and the token.
        /// Failures come as the AggregateException of the request.
        /// </summary>
        public Tuple<string, string> AcquireAccessToken(IEnumerable<string> scopes)
        {
            AuthenticationResult result = _Application.AcquireTokenForClient(scopes.ToArray()).ExecuteAsync().Result;
            return Tuple.Create(_TokenCache, result.AccessToken);
        }

        /// <summary>The scopes of Exchange Online that the approval mailbox's IMAP access needs.</summary>
        public static string[] GetOAuth2ExchangeScopes(IEntityContext appContext)
        {
            return new[] { ExchangeScope };
        }
    }
}
