namespace E_Forms.Models.ViewModels
{
    using E_Forms.Infrastructure.Security;
    using QuaraZo.SharedServices.DataContracts;

    /// <summary>
    ///   This indicates the model status, whether the browse is succeed or failed in model operations and etc.
    /// </summary>
    public enum ModelStatus
    {
        /// <summary>
        ///   Constant represent the model operation succeed code
        /// </summary>
        Succeeded = 0,

        /// <summary>
        ///   Constant represent the model creation duplicate dection code
        /// </summary>
        Duplicated = 1,

        /// <summary>
        ///   Constant representing the User being deleted 
        /// </summary>
        DeleteOnSelf = 2,

        /// <summary>
        ///   Constant represent the model operation limited because license number code
        /// </summary>
        LicLimited = 3,

        /// <summary>
        ///   Constant represent the model operation failed code
        /// </summary>
        Failed = 4,

        /// <summary>
        /// Constant represents that the operation was succesful, but the user modified themselves.
        /// </summary>
        SelfModifyWarning = 5
    }
}
