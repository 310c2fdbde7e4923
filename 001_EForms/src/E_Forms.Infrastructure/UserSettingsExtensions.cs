using QuaraZo.EntityModels;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// The settings a user keeps in the web application (the user's profile, cf_user_profile), set on the user in the
    /// request's application context; the caller commits.
    /// </summary>
    public static class UserSettingsExtensions
    {
        /// <summary>Records the widths of the grid's columns as the user left them.</summary>
        public static void SetColumnWidthOfGrid(this cf_users user, string widths, ColumnWidthType gridType)
        {
            FormsAppContext.Current.UserRepository.SetColumnWidthOfGrid(user.sid, widths, gridType);
        }

        /// <summary>Adds the view (report) <paramref name="viewId"/> to the user's favorite views or takes it off.</summary>
        public static void UpdateFavViewStatus(this cf_users user, string viewId, ActionForFavoriteStatus action)
        {
            FormsAppContext.Current.UserRepository.UpdateFavViewStatus(user.sid, viewId, action);
        }

        /// <summary>Records whether the process modeler shows its palette to the user (1) or not (0).</summary>
        public static void SetShowPaletteOfProcessModeler(this cf_users user, int showPalette)
        {
            FormsAppContext.Current.UserRepository.SetShowPaletteOfProcessModeler(user.sid, showPalette);
        }
    }
}
