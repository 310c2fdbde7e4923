namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_user_group_in_role")]
    public partial class cf_v_user_group_in_role : IAggregateRoot
    {
        [Key]
        public int UniqueId { get; set; }
        public bool CanBeDelete { get; set; }
        public string Email { get; set; }
        public int Id { get; set; }
        public bool IsActivated { get; set; }
        public bool IsChanged { get; set; }
        public bool IsGroup { get; set; }
        public bool IsLDAP { get; set; }
        public bool IsParticipant { get; set; }
        public bool IsWinAccount { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string RDN { get; set; }
        public int RoleId { get; set; }
        public string Sid { get; set; }
    }
}
