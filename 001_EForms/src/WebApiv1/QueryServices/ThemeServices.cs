/*
 * Converts a stored theme entity into a theme data contract, unless the listing mode in the query
 * parameters is None. The parameters are either passed in or built from a mode string, and both
 * IsPopulationNone and Get read the mode from that one field. Logo data is nested in the contract
 * only when the theme has a logo.
 */
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;


namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    ///  Theme Services on the app layer.
    /// </summary>
    public class ThemeServices : ApiQueryServices
    {
        private IThemeQueryParameters _ThemeQueryParameters;

        /// <summary>
        /// Constructor for Theme Query Services
        /// </summary>
        public ThemeServices(IThemeQueryParameters fieldQueryParameters)
        {
            _ThemeQueryParameters = fieldQueryParameters;
        }
        /// <summary>
        /// Constructor for Theme Query Services
        /// </summary>
        public ThemeServices(string themeMode)
        {
            _ThemeQueryParameters = new ThemeQueryParameters(themeMode);
        }
        /// <summary>
        /// Reports whether the listing mode is None. It reads the parameters directly, so they must
        /// be set before this property is used.
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return _ThemeQueryParameters.ThemePopulationMode == ThemeListingMode.None;
            }
        }

        /// <summary>
        /// Returns a single theme
        /// </summary>
        public ThemeDC Get(cf_theme theme)
        {

            // Missing parameters do not block conversion. Null is returned only for a None mode or
            // a null theme.
            if ((_ThemeQueryParameters != null && _ThemeQueryParameters.ThemePopulationMode == ThemeListingMode.None) || theme == null)
            {
                return null;
            }
            return ConvertToDataContract(theme);
        }

        /// <summary>
        /// Converts the entity model item to a data contract object
        /// </summary>
        private ThemeDC ConvertToDataContract(cf_theme theme)
        {
            // LogoInfo stays null when the theme has no logo. FileName and FileType stay null when
            // the logo has no file_table entry.
            var tDC = new ThemeDC()
            {
                Id = theme.id,
                Type = theme.type,
                Name = theme.name,
                Json = theme.json,
                Css = theme.css,
                Show = theme.show,
                LogoId = theme.logo_id,
                LogoInfo = theme.logo == null ? null : new LogoDC()
                {
                    Id = theme.logo.logo_id,
                    UniqueId = theme.logo.unique_id,
                    FileName = theme.logo.file_table?.file_name,
                    FileType = theme.logo.file_table?.file_type
                }
            };
            return tDC;
        }
    }
}
