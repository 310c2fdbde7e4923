/*
 * Holds one role, with role_name, lowered_role_name and role_type, and the authorization objects
 * it owns.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_roles")]
    public partial class cf_roles : IAggregateRoot
    {
        public cf_roles()
        {
            // Starts empty so a new role's authorization objects can be added before it is saved.
            this.cf_authorization_objects = new HashSet<cf_authorization_objects>();
        }

        [Key]
        public int role_id { get; set; }
        public virtual ICollection<cf_authorization_objects> cf_authorization_objects { get; set; }
        public string lowered_role_name { get; set; }
        public string role_name { get; set; }
        public string role_type { get; set; }
    }
}
