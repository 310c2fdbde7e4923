/*
 * Maps a cf_tenant_group_mapping row, which places a cf_usergroups group in a tenant with a
 * cf_roles role; tenant_group_id alone is the key.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_tenant_group_mapping")]
    public partial class cf_tenant_group_mapping : IAggregateRoot
    {
        [Key]
        public int tenant_group_id { get; set; }
        public virtual cf_roles cf_roles { get; set; }
        public int group_id { get; set; }
        public int tenant_id { get; set; }
        public virtual cf_usergroups cf_usergroups { get; set; }
    }
}
