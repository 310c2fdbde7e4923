/*
 * Maps a team role row: its name, description, soft-delete flag, last update time and updater
 * snapshot, the team it may belong to, and its members.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("team_role")]
    public partial class team_role : IAggregateRoot
    {
        public team_role()
        {
            // Starts with an empty member set, so a new role can take members without a null
            // check.
            this.team_member = new HashSet<team_member>();
        }

        [Key]
        public int id { get; set; }
        public virtual cf_user_snapshot cf_updated_by_usersnapshot { get; set; }
        public DateTime date_updated { get; set; }
        public string description { get; set; }
        public bool is_deleted { get; set; }
        public string name { get; set; }
        public virtual team team { get; set; }
        public int? team_id { get; set; }
        public virtual ICollection<team_member> team_member { get; set; }
    }
}
