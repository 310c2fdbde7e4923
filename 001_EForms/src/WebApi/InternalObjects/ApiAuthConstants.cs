using System.Web;

namespace E_Forms.WebApi.InternalObjects
{
    /// <summary>
    /// Scheme names, key lengths and per-user limits for each API authentication scheme.
    /// </summary>
    public class ApiAuthConstants
    {
        public const string BASIC_AUTH_SCHEME = "Basic";
        public const string OAUTH_AUTH_SCHEME = "Oauth";
        public const string QUERY_STRING_AUTH_SCHEME = "Signature";
        public const string INTERNAL_FORMS_AUTH_SCHEME = "Internal";

        /// <summary>
        /// Lowercase counterparts of the scheme names above.
        /// </summary>
        public const string BASIC_AUTH_SCHEME_LOWER = "basic";
        public const string OAUTH_AUTH_SCHEME_LOWER = "oauth";
        public const string QUERY_STRING_AUTH_SCHEME_LOWER = "signature";
        public const string INTERNAL_FORMS_AUTH_SCHEME_LOWER = "";

        //for now WWW-Authenticate we want to send customized header for 401 but we will send WWW-Authenticate header ignoring response's default WWW-Authenticate
        //by sending our own header according to the scheme the usr sent earlier
        public const string API_AUTH_RESPONSE_HEADER = "WWW-Authorization";

        public const int AUTH_ACCESSID_GENERATE_LIMIT = 100;
        /// <summary>
        /// max number of apikey per usr, max number of privkey per apikey
        /// </summary>
        public const int BASIC_AUTH_ACCESSID_LIMIT = 5;
        public const int BASIC_AUTH_ACCESSID_LENGTH = 30;
        public const int BASIC_AUTH_KEY_LENGTH = 30;

        public const int QUERY_STRING_AUTH_ACCESSID_LENGTH = 30;
        public const int QUERY_STRING_AUTH_SECRETKEY_LENGTH = 30;
        /// <summary>
        /// A signed query-string request stays valid for 120 minutes, that is two hours.
        /// </summary>
        public const int QUERY_STRING_AUTH_EXPIRED_MINUTES = 120;
        public const int QUERY_STRING_AUTH_ACCESSID_LIMIT = 6;

        public const int OAUTH_AUTH_CONSUMERID_LIMIT = 4;
        public const int OAUTH_AUTH_CONSUMERID_LENGTH = 14;
        public const int OAUTH_AUTH_CONSUMERKEY_LENGTH = 32;
        /// <summary>
        /// Days an OAuth session may stay idle before OauthAuthentication deletes and rejects it.
        /// Each accepted request restarts the count.
        /// </summary>
        public const int OAUTH_EXPIRED_DAYS = 14;
    }
}
