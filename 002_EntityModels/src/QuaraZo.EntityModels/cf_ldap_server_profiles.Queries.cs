using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_ldap_server_profiles
    {
        /// <summary>The LDAP server profiles, in the order they were configured.</summary>
        public static IEnumerable<cf_ldap_server_profiles> GetAllLdapSettingsConfig(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_ldap_server_profiles.OrderBy(p => p.id).ToList();
        }

        /// <summary>The LDAP server profile at that position (0 the first configured), or null.</summary>
        public static cf_ldap_server_profiles GetLdapSettingsConfig(IEntityContext appContext, int index)
        {
            return GetAllLdapSettingsConfig(appContext).Skip(index).FirstOrDefault();
        }
    }
}
