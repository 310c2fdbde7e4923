namespace QuaraZo.CommonUtils.Exceptions
{
    /// <summary>
    /// The keys under which the forms exceptions keep their details in <see cref="System.Exception.Data"/>,
    /// where the logging reads them.
    /// </summary>
    public static class LogKey
    {
        /// <summary>The <see cref="FormsErrorCode"/> of the error.</summary>
        public const string ErrorCode = "ErrorCode";

        /// <summary>The business process the error happened in.</summary>
        public const string BpId = "BpId";

        /// <summary>The process instance the error happened in.</summary>
        public const string InstanceId = "InstanceId";

        /// <summary>The HTTP status code to answer the request with.</summary>
        public const string HttpStatusCode = "HttpStatusCode";

        /// <summary>Whether the error is to be written to the log.</summary>
        public const string ToLog = "ToLog";
    }
}
