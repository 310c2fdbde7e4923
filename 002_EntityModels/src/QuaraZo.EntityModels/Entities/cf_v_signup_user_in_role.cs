/*
 * Maps a cf_v_signup_user_in_role row: an e-mail address in a tenant with its role id and name and
 * an int is_activated value.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_signup_user_in_role")]
    public partial class cf_v_signup_user_in_role : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// An int, not a bool; callers compare it themselves.
        /// </summary>
        public int is_activated { get; set; }
        public int tenant_id { get; set; }
        /// <summary>The role the user holds (or is invited to) in the tenant.</summary>
        public int role_id { get; set; }
        public string role_name { get; set; }
    }
}
