namespace QuaraZo.EntityModels
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;

    /// <summary>A directory (LDAP) server profile: the server, one base DN each, and the account Forms binds with.</summary>
    [Table("cf_ldap_server_profiles")]
    public partial class cf_ldap_server_profiles : IAggregateRoot
    {
        [Key]
        public int profile_id { get; set; }
        public int tenant_id { get; set; }
        /// <summary>The name the profile was saved under.</summary>
        public string profile_name { get; set; }
        public string server_name { get; set; }
        public int port { get; set; }
        /// <summary>The base distinguished name searched under.</summary>
        public string dn_base { get; set; }
        /// <summary>The directory's schema (connection) type.</summary>
        public short schema_type { get; set; }
        /// <summary>1 for an anonymous bind, else a bind with <see cref="username"/> and <see cref="auth_data"/>.</summary>
        public short auth_type { get; set; }
        public bool is_ssl { get; set; }
        public string username { get; set; }
        /// <summary>The bind password, encrypted (LFEncryptionProvider).</summary>
        public string auth_data { get; set; }

        /// <summary>The tenant's first LDAP server profile, or null when none is configured.</summary>
        public static cf_ldap_server_profiles GetLdapSettingsConfig(IEntityContext appContext, int tenantId)
        {
            return appContext.GetPersistenceContext().cf_ldap_server_profiles.Where(p => p.tenant_id == tenantId).OrderBy(p => p.profile_id).FirstOrDefault();
        }

        /// <summary>Every LDAP server profile, in the order they were configured.</summary>
        public static IEnumerable<cf_ldap_server_profiles> GetAllLdapSettingsConfig(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_ldap_server_profiles.OrderBy(p => p.profile_id).ToList();
        }

        /// <summary>
        /// Replaces the LDAP server profiles with one per base DN on the server. When the account was not changed
        /// (<paramref name="authChanged"/> false) the stored account and password are kept.
        /// </summary>
        public static void SetLdapSettingsConfig(IEntityContext appContext, string profileName, string server, string[] distNameList, int type, int authType,
            bool isSSL, string account, string encryptedPassword, bool authChanged)
        {
            FormsEntities context = appContext.GetPersistenceContext();
            List<cf_ldap_server_profiles> old = context.cf_ldap_server_profiles.Where(p => p.tenant_id == 0).OrderBy(p => p.profile_id).ToList();
            if (!authChanged && old.Count > 0)
            {
                account = old[0].username;
                encryptedPassword = old[0].auth_data;
            }
            context.cf_ldap_server_profiles.RemoveRange(old);
            foreach (string dn in distNameList)
            {
                context.cf_ldap_server_profiles.Add(new cf_ldap_server_profiles()
                {
                    tenant_id = 0,
                    profile_name = profileName,
                    server_name = server,
                    dn_base = (dn ?? "").Trim(),
                    schema_type = (short)type,
                    auth_type = (short)authType,
                    is_ssl = isSSL,
                    username = account,
                    auth_data = encryptedPassword
                });
            }
            context.SaveChanges();
        }

        /// <summary>Deletes every LDAP server profile.</summary>
        public static void DeleteLdapSettingsConfig(IEntityContext appContext)
        {
            FormsEntities context = appContext.GetPersistenceContext();
            context.cf_ldap_server_profiles.RemoveRange(context.cf_ldap_server_profiles.ToList());
            context.SaveChanges();
        }
    }
}
