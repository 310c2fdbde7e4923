namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_ldap_server_profiles")]
    public partial class cf_ldap_server_profiles
    {
        [Key]
        public int id { get; set; }
        public string profile_name { get; set; }
        public string server_name { get; set; }
        public int port { get; set; }
        public string dn_base { get; set; }
        public int schema_type { get; set; }
        /// <summary>How the service account binds: 1 anonymous, otherwise with username and auth_data.</summary>
        public int auth_type { get; set; }
        public bool is_ssl { get; set; }
        public string username { get; set; }
        /// <summary>The service account's password, encrypted (LFEncryptionProvider).</summary>
        public string auth_data { get; set; }
    }
}
