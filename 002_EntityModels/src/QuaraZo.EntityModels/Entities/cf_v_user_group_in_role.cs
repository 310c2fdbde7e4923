namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// An account (user or group) with its role, as the database's view cf_v_user_group_in_role has it. Not a set of the
    /// model: the code makes these rows from the users and groups, in its queries (UserServices) or from the rows read.
    /// </summary>
    public partial class cf_v_user_group_in_role : IAggregateRoot
    {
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
