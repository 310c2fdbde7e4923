namespace E_Forms.Models.ViewModels
{
    /// <summary>
    /// Types of responses from DirectApprovalController
    /// </summary>
    public enum DirectApprovalTypeResponse
    {
        /// <summary>
        /// Unknown response
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Sent to direct approval queue
        /// </summary>
        SentToQueue = 1,

        /// <summary>
        /// Is in direct approval queue already
        /// </summary>
        InQueueAlready = 2,

        /// <summary>
        /// Did not request direct approval on the form
        /// </summary>
        DirectApprovalNotAllowed = 3,

        /// <summary>
        /// Lifecycle status check failed
        /// </summary>
        StatusCheckFailed = 4,

        /// <summary>
        /// General error
        /// </summary>
        GeneralError = 5
    }
}
