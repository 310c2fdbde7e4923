/*
 * Maps a cf_users row: a user's names, e-mail, password and salt, sid values, user type and int
 * flags, with the tenant mappings, groups, team_member rows, snapshots and cf_users_in_role rows
 * linked to it. The constructor fills each of the five collections with an empty set so a new user
 * can take related rows before it is saved. IsActivated and IsDomainAccount are not columns; they
 * read and write the int columns as flags.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_users")]
    public partial class cf_users : IAggregateRoot
    {
        public cf_users()
        {
            this.cf_tenant_user_mapping = new HashSet<cf_tenant_user_mapping>();
            this.cf_usergroups = new HashSet<cf_usergroups>();
            this.team_member = new HashSet<team_member>();
            this.cf_user_snapshot = new HashSet<cf_user_snapshot>();
            this.cf_users_in_role = new HashSet<cf_users_in_role>();
        }

        [Key]
        public int user_id { get; set; }
        public virtual ICollection<cf_tenant_user_mapping> cf_tenant_user_mapping { get; set; }
        public virtual ICollection<cf_usergroups> cf_usergroups { get; set; }
        public string displayname { get; set; }
        public string distinguished_name { get; set; }
        public string email { get; set; }
        public int is_activated { get; set; }
        public int is_domainaccount { get; set; }
        public int is_lfadmin { get; set; }
        public string password { get; set; }
        public string salt { get; set; }
        public string sid { get; set; }
        public DateTime? sync_expiry_date { get; set; }
        public virtual ICollection<team_member> team_member { get; set; }
        public UserType user_type { get; set; }
        public string username { get; set; }
        public virtual ICollection<cf_user_snapshot> cf_user_snapshot { get; set; }
        public string lfds_sid { get; set; }
        public virtual ICollection<cf_users_in_role> cf_users_in_role { get; set; }

        /// <summary>Column is_activated read and written as a flag.</summary>
        [NotMapped]
        public bool IsActivated
        {
            // Only 1 counts as true; any other value, such as 2 or -1, reads as false.
            get { return this.is_activated == 1; }
            // Writes back only 0 or 1, so a stored 2 becomes 1 after setting true.
            set { this.is_activated = value ? 1 : 0; }
        }

        /// <summary>Column is_domainaccount read and written as a flag.</summary>
        [NotMapped]
        public bool IsDomainAccount
        {
            // Same rule as IsActivated: only 1 reads as true.
            get { return this.is_domainaccount == 1; }
            set { this.is_domainaccount = value ? 1 : 0; }
        }
    }
}
