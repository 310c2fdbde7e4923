namespace E_Forms.Models.ViewModels
{
    /// <summary>
    /// Base model of the settings pages (security, data sources, teams, landing page, volumes, retention,
    /// repository profiles): which of the settings tabs the page shows.
    /// </summary>
    public class AuthorizationBaseModel : BaseViewModel
    {
        /// <param name="currentTab">The settings tab the page shows ("authorization", "datasource", "team", ...).</param>
        public AuthorizationBaseModel(string currentTab)
        {
            CurrentTab = currentTab;
        }

        /// <summary>The settings tab the page shows.</summary>
        public string CurrentTab { get; private set; }
    }
}
