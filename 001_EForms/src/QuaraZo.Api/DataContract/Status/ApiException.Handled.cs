namespace QuaraZo.Api.DataContract.Status
{
    /// <summary>
    /// The rest of ApiException that its newer callers use (the API requests, LfFormService, ErrorLoggingBehaviorAttribute).
    /// </summary>
    public partial class ApiException
    {
        /// <summary>
        /// Whether the fault is an expected one that the caller presents (e.g. a phantom that cannot start the web host),
        /// so the error handler does not log it.
        /// </summary>
        public bool Handled { get; set; }

        public ApiException(string detail, int statusCode, bool handled) : this(detail, statusCode)
        {
            this.Handled = handled;
        }
    }
}
