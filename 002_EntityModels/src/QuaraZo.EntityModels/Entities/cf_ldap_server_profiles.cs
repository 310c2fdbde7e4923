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
    }
}
