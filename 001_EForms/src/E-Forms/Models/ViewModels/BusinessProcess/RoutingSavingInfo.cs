using FormsModel.RoutingModels;
using System.Collections.Generic;

namespace E_Forms.Models.ViewModels.BusinessProcess
{
    /// <summary>
    /// The information for saving routing.
    /// </summary>
    public class RoutingSavingInfo
    {
        /// <summary>
        /// The Main BP ID.
        /// </summary>
        public int MainProcessId { get; set; }
        /// <summary>
        /// A flag to indicate if there was an error while doing validation or saving.
        /// </summary>
        public bool HasError { get; set; }

        /// <summary>
        /// The error messages if there was an error
        /// </summary>
        public List<string> ErrorMessages { get; set; }

        /// <summary>
        /// Structured routing errors, separate from the ErrorMessages strings. Nothing here keeps
        /// them consistent with HasError.
        /// </summary>
        public List<RoutingValidationError> RoutingErrors { get; set; }
    }
}
