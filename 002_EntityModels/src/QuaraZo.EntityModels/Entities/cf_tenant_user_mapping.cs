/*
 * Maps a cf_tenant_user_mapping row, which ties a cf_users user to a cf_tenants tenant with a
 * cf_roles role.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_tenant_user_mapping")]
    public partial class cf_tenant_user_mapping : IAggregateRoot
    {
        [Key]
        public int cf_tenant_user_id { get; set; }
        public virtual cf_roles cf_roles { get; set; }
        public virtual cf_tenants cf_tenants { get; set; }
        public virtual cf_users cf_users { get; set; }
        public int tenant_id { get; set; }
        /// <summary>
        /// Nullable, so a mapping may name a tenant without a user.
        /// </summary>
        public int? user_id { get; set; }
    }
}
