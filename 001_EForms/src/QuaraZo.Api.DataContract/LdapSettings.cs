using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// The directory (LDAP) server settings the LDAP settings page shows and saves: the server, its base DNs (one per
    /// server profile), how Forms binds (no password is sent back), and the migration state.
    /// </summary>
    [DataContract]
    public class LdapSettings : BaseModel
    {
        [DataMember]
        public string ldapServer { get; set; }

        [DataMember]
        public int schemaType { get; set; }

        [DataMember]
        public bool isSSL { get; set; }

        [DataMember]
        public int port { get; set; }

        [DataMember]
        public string account { get; set; }

        /// <summary>1 for an anonymous bind.</summary>
        [DataMember]
        public int authType { get; set; }

        [DataMember]
        public string[] distinguishName { get; set; }

        [DataMember]
        public LdapMigrationStatus migrationStatus { get; set; }

        [DataMember]
        public bool retainADSids { get; set; }
    }
}
