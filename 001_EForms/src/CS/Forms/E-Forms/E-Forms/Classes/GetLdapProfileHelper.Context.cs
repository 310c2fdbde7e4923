using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.Classes
{
    /// <summary>The LDAP helper factories for callers that hand in their application context.</summary>
    partial class GetLdapProfileHelper
    {
        /// <summary>A helper for each LDAP server profile of the context's database.</summary>
        public static IEnumerable<FormsLDAPHelper> GetAll(IEntityContext appContext)
        {
            return cf_ldap_server_profiles.GetAllLdapSettingsConfig(appContext)
                .Select(p => Get(p.server_name, p.port, p.dn_base, 0, (int)p.auth_type, p.is_ssl, p.username, LFEncryptionProvider.Decrypt(p.auth_data)))
                .ToList();
        }

        /// <summary>A helper for the given server settings (not saved yet, e.g. to check them).</summary>
        public static FormsLDAPHelper Get(IEntityContext appContext, string server, int port, string distName, int type, int authType, bool isSSL, string account, string password)
        {
            return Get(server, port, distName, type, authType, isSSL, account, password);
        }
    }
}
