/*
 * Maps a cf_sessions row: a user's session in a tenant, with its Guid auth_code, last activity
 * time, machine, IP address and session type.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_sessions")]
    public partial class cf_sessions : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public Guid auth_code { get; set; }
        public DateTime last_active { get; set; }
        public string machine { get; set; }
        public int tenant_id { get; set; }
        public int user_id { get; set; }
        public string ip_address { get; set; }
        public SessionType session_type { get; set; }
        public virtual cf_users cf_users { get; set; }
        /// <summary>
        /// Starts empty, so variables can be added before the session is first saved or loaded.
        /// </summary>
        public virtual ICollection<cf_session_variables> cf_session_variables { get; set; } = new HashSet<cf_session_variables>();
    }
}
