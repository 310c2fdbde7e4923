using System.Linq;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>Finds a team's member by the account (user or group) a member data contract names.</summary>
    public static class TeamMemberLookup
    {
        /// <summary>The active member of the team that is the user (or group) with this id, or null.</summary>
        public static team_member FindActiveTeamMemberById(this team team, int accountId, AccountType accountType)
        {
            int type = (int)accountType;
            return team.GetActiveTeamMembers().FirstOrDefault(m => m.type == type && m.user_group_id == accountId);
        }
    }
}
