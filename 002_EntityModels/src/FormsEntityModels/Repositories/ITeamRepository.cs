/*
 * Team repository contract over team entities: filtered lookups, name checks, member queries split
 * into user-type and group-type members, and deletions that take the deleting user;
 * TeamListingMode supplies the flags passed when listing teams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ITeamRepository : IEntityRepository<team>, IDisposable
    {
        ICollection<team> GetTeamsByFilter(Expression<Func<team, bool>> filter);

        void DeleteTeamRole(team_role role, cf_users deleter);

        void DeleteTeamMember(team_member member, cf_users deleter);

        void DeleteTeam(object teamId, cf_users deleter);

        IQueryable<team_member> GetUserTypeTeamMembers(List<int> teamIds);

        IQueryable<team_member> GetGroupTypeTeamMembers(List<int> teamIds);

        bool IsTeamNameUsed(string teamName);

        IQueryable<team> AllTeamsBelong(int userGroupId, byte type, TeamListingMode mode);

        team GetFirstTeamByName(string name);

        /// <summary>The users who are active members of every one of the teams.</summary>
        IQueryable<cf_users> GetCommonTeamMembers(List<int> teamIds);
    }

    [Flags]
    public enum TeamListingMode
    {
        /// <summary>
        /// ~0 sets every bit (value -1), so ALL also covers bits beyond AllComponents, whose value
        /// is only 3.
        /// </summary>
        ALL = ~0,
        NONE = 0,
        ADMIN = 1 << 0,
        MEMBER = 1 << 1,
        AllComponents = ADMIN | MEMBER
    }
}
