/*
 * Maps a cf_usergroups row: a group with its names, type, sid and activation value, the tenants
 * and roles it is mapped to, and its member users.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_usergroups")]
    public partial class cf_usergroups : IAggregateRoot
    {
        /// <summary>
        /// Fills the three collections with empty sets so a new group can take mappings, roles and
        /// users before it is saved.
        /// </summary>
        public cf_usergroups()
        {
            this.cf_tenant_group_mapping = new HashSet<cf_tenant_group_mapping>();
            this.cf_usergroups_in_role = new HashSet<cf_usergroups_in_role>();
            this.cf_users = new HashSet<cf_users>();
        }

        [Key]
        public int group_id { get; set; }
        public virtual ICollection<cf_tenant_group_mapping> cf_tenant_group_mapping { get; set; }
        public virtual ICollection<cf_usergroups_in_role> cf_usergroups_in_role { get; set; }
        public string friendly_name { get; set; }
        public string full_group_name { get; set; }
        public string group_type { get; set; }
        public int is_activated { get; set; }
        public string sid { get; set; }
        public virtual ICollection<cf_users> cf_users { get; set; }
    }
}
