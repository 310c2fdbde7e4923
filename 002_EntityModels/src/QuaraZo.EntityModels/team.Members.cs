using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class team
    {
        /// <summary>The team's members who have not left it.</summary>
        public IEnumerable<team_member> GetActiveTeamMembers()
        {
            return this.team_member.Where(m => m.leave_date == null && !m.is_deleted);
        }

        /// <summary>The members of the given teams who have not left them.</summary>
        public static List<team_member> GetAllMembersInTeams(IEntityContext appContext, List<int> teamIds)
        {
            return appContext.GetPersistenceContext().team_member
                .Where(m => teamIds.Contains(m.team_id) && m.leave_date == null && !m.is_deleted)
                .ToList();
        }
    }
}
