namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// An invitation to join a tenant: the invited e-mail address, the role the user will hold and the invitation
    /// code (derived from the random password the invitation letter carries). It goes when the user activates.
    /// </summary>
    [Table("cf_users_sign_up")]
    public partial class cf_users_sign_up : IAggregateRoot
    {
        [Key]
        public int signup_id { get; set; }
        /// <summary>The invited e-mail address (the user name once activated).</summary>
        public string fullname { get; set; }
        public string invitation_code { get; set; }
        public int tenant_id { get; set; }
        public int role_id { get; set; }
        public DateTime? invited_time { get; set; }
    }
}
