/*
 * Entity for the team_member table: a user's or group's membership in a team. It records the join
 * date, an optional leave date, admin and member rights as the TeamAdminRights and
 * TeamMemberRights types, a type code and a soft-delete flag. The constructor starts its team_role
 * collection empty, and team_role holds the reverse collection, linking members and roles
 * many-to-many.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("team_member")]
    public partial class team_member : IAggregateRoot
    {
        public team_member()
        {
            this.team_role = new HashSet<team_role>();
        }

        [Key]
        public int id { get; set; }
        public TeamAdminRights admin_rights { get; set; }
        public virtual cf_user_snapshot cf_updated_by_usersnapshot { get; set; }
        public virtual cf_users cf_users { get; set; }
        public DateTime date_updated { get; set; }
        public DateTime join_date { get; set; }
        public DateTime? leave_date { get; set; }
        public TeamMemberRights member_rights { get; set; }
        public virtual team team { get; set; }
        public int team_id { get; set; }
        public virtual ICollection<team_role> team_role { get; set; }
        public int type { get; set; }
        public int user_group_id { get; set; }
        public int user_id { get; set; }
        public bool is_deleted { get; set; }
    }
}
