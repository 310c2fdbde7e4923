namespace E_Forms.WebApi.Version1.Controllers
{
    /// <summary>
    /// Defines the possible bulk actions in the TaskController in WebAPI v.1.x
    /// </summary>
    public enum TaskControllerBulkAction
    {
        /// <summary>
        /// Claim the task if unclaimed
        /// </summary>
        Claim = 1,

        /// <summary>
        /// Release the task if claimed
        /// </summary>
        Release = 2,
        
        /// <summary>
        /// Modify the task priority
        /// </summary>
        EditPriority = 3,

        /// <summary>
        /// Modify the task due date
        /// </summary>
        EditDueDate = 4,

        /// <summary>
        /// Reassign the task to another user/group
        /// </summary>
        Reassign = 5,

        /// <summary>
        /// Resend the email notification for the task
        /// </summary>
        ResendEmailNotification = 6
    }
}
