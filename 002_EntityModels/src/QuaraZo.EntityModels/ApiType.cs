namespace QuaraZo.EntityModels
{
    /// <summary>How an API session was signed in (column cf_api_session.api_type).</summary>
    public static class ApiType
    {
        public const string Oauth = "Oauth";
        public const string Basic = "Basic";
        public const string QueryString = "Signature";
    }
}
