using System.Collections.Generic;

namespace QuaraZo.EntityModels.EntityViewModel
{
    /// <summary>
    /// A user with the teams they are a member of, their memberships and roles, and their rights in them.
    /// </summary>
    public class TeamUserDC
    {
        public int UserId { get; set; }
        public string Name { get; set; }
        public string Sid { get; set; }
        public cf_users cf_users { get; set; }
        public List<team> team { get; set; }
        public List<team_member> team_member { get; set; }
        public List<team_role> team_role { get; set; }
        public TeamMemberRights MemberRights { get; set; }
        public TeamAdminRights AdminRights { get; set; }
    }
}
