/*
 * Builds FormsLDAPHelper objects from the LDAP server profiles stored in configuration, which are
 * read through FormsAppContext.Current. GetFirst, GetAll and the user-DN lookup all load
 * cf_ldap_server_profiles records and pass their fields into the eight-argument Get. That overload
 * packs the fields into a FormsLDAPProfileInfo, and each profile's auth_data goes through
 * LFEncryptionProvider.Decrypt before it is used as the password.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq;
using E_Forms.Infrastructure;

namespace E_Forms.Classes
{
    partial class GetLdapProfileHelper
    {
        public static FormsLDAPHelper GetFirst()
        {
            cf_ldap_server_profiles ldapProfile = cf_ldap_server_profiles.GetLdapSettingsConfig((IEntityContext)FormsAppContext.Current, 0);
            // A missing profile becomes a FormsSettingsException with the not-configured message,
            // so callers of GetFirst never receive null.
            if (ldapProfile == null)
                throw new FormsSettingsException(FormsResource.Properties.Resources.ERR_LDAP_NOT_CONFIG);
            // auth_type is cast to int here, and the eight-argument Get treats only the value 1 as
            // anonymous.
            return Get(ldapProfile.server_name, ldapProfile.port, ldapProfile.dn_base, 0, (int)ldapProfile.auth_type, ldapProfile.is_ssl, ldapProfile.username, LFEncryptionProvider.Decrypt(ldapProfile.auth_data));
        }

        public static IEnumerable<FormsLDAPHelper> GetAll()
        {
            // An empty set of profiles gives back an empty list rather than the not-configured
            // exception that the other two lookups throw.
            IEnumerable<cf_ldap_server_profiles> ldapProfiles = cf_ldap_server_profiles.GetAllLdapSettingsConfig((IEntityContext)FormsAppContext.Current);

            // Every helper is built up front, one for each profile, before the list is returned.
            List<FormsLDAPHelper> helpers = new List<FormsLDAPHelper>();
            foreach (var ldapProfile in ldapProfiles)
            {
                helpers.Add(Get(ldapProfile.server_name, ldapProfile.port, ldapProfile.dn_base, 0, (int)ldapProfile.auth_type, ldapProfile.is_ssl, ldapProfile.username, LFEncryptionProvider.Decrypt(ldapProfile.auth_data)));
            }

            return helpers;
        }

        /// <summary>
        /// Chooses the profile whose dn_base appears, ignoring case, anywhere inside the user's DN.
        /// For example, "CN=User1,OU=Staff,DC=corp,DC=local" matches a dn_base of
        /// "DC=corp,DC=local".
        /// </summary>
        public static FormsLDAPHelper Get(string userDn)
        {
            var ldaps = cf_ldap_server_profiles.GetAllLdapSettingsConfig((IEntityContext)FormsAppContext.Current);
            // ldaps may be enumerated more than once: by Count(), by the loop, and by First() when
            // nothing matches.
            if (ldaps.Count() == 0)
            {
                throw new FormsSettingsException(FormsResource.Properties.Resources.ERR_LDAP_NOT_CONFIG);
            }

            foreach (var ldap in ldaps)
            {
                // Both strings are lowercased before the containment test, and the first match in
                // enumeration order wins even if later profiles would also match.
                if (userDn.ToLower().Contains(ldap.dn_base.ToLower()))
                {
                    return Get(
                        ldap.server_name,
                        ldap.port,
                        ldap.dn_base,
                        0,
                        (int)ldap.auth_type,
                        ldap.is_ssl,
                        ldap.username,
                        LFEncryptionProvider.Decrypt(ldap.auth_data)
                        );
                }
            }
            // When no dn_base occurs in the DN, the first profile is the fallback, so this lookup
            // only throws when no profiles exist at all.
            var first = ldaps.First();
            return Get(
                first.server_name,
                first.port,
                first.dn_base,
                0,
                (int)first.auth_type,
                first.is_ssl,
                first.username,
                LFEncryptionProvider.Decrypt(first.auth_data)
                );
        }

        /// <summary>
        /// distName becomes BaseDN and account becomes User. IsAnonymous is true only when authType
        /// is exactly 1, and every other value leaves it false.
        /// </summary>
        public static FormsLDAPHelper Get(string server, int port, string distName, int type, int authType, bool isSSL, string account, string password)
        {
            FormsLDAPProfileInfo info = new FormsLDAPProfileInfo()
            {
                BaseDN = distName,
                LdapServer = server,
                Password = password,
                Port = port,
                User = account,
                IsSSL = isSSL,
                IsAnonymous = (authType == 1)
            };
            return new FormsLDAPHelper(info);
        }
    }
}
