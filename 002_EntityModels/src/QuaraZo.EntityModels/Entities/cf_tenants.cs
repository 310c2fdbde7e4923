/*
 * Maps a cf_tenants row: a tenant's name, description and creator, with its user mappings.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_tenants")]
    public partial class cf_tenants : IAggregateRoot
    {
        public cf_tenants()
        {
            // Starts the mappings empty so a new tenant can take cf_tenant_user_mapping rows
            // before it is saved.
            this.cf_tenant_user_mapping = new HashSet<cf_tenant_user_mapping>();
        }

        [Key]
        public int tenant_id { get; set; }
        public string name { get; set; }
        public string created_by { get; set; }
        public DateTime? date_created { get; set; }
        public string description { get; set; }
        public virtual ICollection<cf_tenant_user_mapping> cf_tenant_user_mapping { get; set; }
    }
}
