/*
 * Maps a cf_user_snapshot row: a username, display name, e-mail and sid held of its own, alongside
 * a nullable user_id and a cf_users link.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_user_snapshot")]
    public partial class cf_user_snapshot : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public virtual cf_users cf_users { get; set; }
        public string displayname { get; set; }
        public string email { get; set; }
        public string sid { get; set; }
        public int? user_id { get; set; }
        public string username { get; set; }
    }
}
