namespace E_Forms.Models.ViewModels.BusinessProcess
{
    /// <summary>
    /// The variable management view model for the Business Process.
    /// </summary>
    public class VariableManagementViewModel : BaseViewModel
    {
        /// <summary>
        /// Constructor for the variable management view model.
        /// </summary>
        /// <param name="bpId">the business process id</param>
        public VariableManagementViewModel(int bpId) : base()
        {
            // Assigned after the base constructor runs, so the base constructor cannot see this
            // id.
            this.BusinessProcessId = bpId;
        }
    }
}
