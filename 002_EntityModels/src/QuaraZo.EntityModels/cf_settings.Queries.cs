using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_settings
    {
        /// <summary>The row that holds the server's mail settings (id 0), or null.</summary>
        public static cf_settings GetSettingsConfig(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_settings.FirstOrDefault(s => s.id == 0);
        }

        /// <summary>The row that holds the server's mail settings, or null.</summary>
        public static cf_settings GetEmailConfig(IEntityContext appContext)
        {
            return GetSettingsConfig(appContext);
        }
    }
}
