/*
 * Reads whether a form's theme is requested; only the mode is kept, and no field selection is set.
 */
using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public enum ThemeListingMode
    {
        ALL = -1,
        None = 0
    }

    public interface IThemeQueryParameters : IApiQueryParameters
    {
        ThemeListingMode ThemePopulationMode { get; }
    }

    /// <summary>
    /// Whether a form's theme is filled in (theme mode of the request).
    /// </summary>
    public class ThemeQueryParameters : DCFieldsSelectorBase, IThemeQueryParameters
    {
        private ThemeListingMode _ThemeMode;

        public ThemeListingMode ThemePopulationMode
        {
            get
            {
                return _ThemeMode;
            }
        }

        public ThemeQueryParameters(string themeMode)
        {
            // Case is ignored; a null, empty or unknown themeMode fails the parse and leaves None
            // (0).
            Enum.TryParse(themeMode, true, out _ThemeMode);
        }
    }
}
