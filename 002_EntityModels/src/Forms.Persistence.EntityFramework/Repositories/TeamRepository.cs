using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class TeamRepository : BaseRepository<team>, ITeamRepository
    {
        public TeamRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public ICollection<team> GetTeamsByFilter(Expression<Func<team, bool>> filter)
        {
            return All.Where(filter).ToList();
        }

        /// <summary>
        /// Marks the role deleted, recording who deleted it and when.
        /// </summary>
        public void DeleteTeamRole(team_role role, cf_users deleter)
        {
            role.is_deleted = true;
            role.date_updated = DateTime.UtcNow;
            role.cf_updated_by_usersnapshot = GetLatestSnapshot(deleter);
        }

        /// <summary>
        /// Ends the membership (it leaves the team now), recording who removed it.
        /// </summary>
        public void DeleteTeamMember(team_member member, cf_users deleter)
        {
            var now = DateTime.UtcNow;
            member.leave_date = now;
            member.date_updated = now;
            member.cf_updated_by_usersnapshot = GetLatestSnapshot(deleter);
        }

        /// <summary>
        /// Marks the team (given as a team or by its id) deleted, recording who deleted it and when.
        /// </summary>
        public void DeleteTeam(object teamId, cf_users deleter)
        {
            var t = teamId as team ?? Find(teamId);
            if (t == null)
            {
                return;
            }
            t.is_deleted = true;
            t.date_updated = DateTime.UtcNow;
            t.cf_updated_by_usersnapshot = GetLatestSnapshot(deleter);
        }

        /// <summary>Active memberships of single users in the given teams.</summary>
        public IQueryable<team_member> GetUserTypeTeamMembers(List<int> teamIds)
        {
            return Context.team_member.Where(m => teamIds.Contains(m.team_id) && m.type == 0 && m.leave_date == null);
        }

        /// <summary>Active memberships of groups in the given teams.</summary>
        public IQueryable<team_member> GetGroupTypeTeamMembers(List<int> teamIds)
        {
            return Context.team_member.Where(m => teamIds.Contains(m.team_id) && m.type == 1 && m.leave_date == null);
        }

        /// <summary>True when a team that is not deleted already has this name.</summary>
        public bool IsTeamNameUsed(string teamName)
        {
            return All.Any(t => t.name == teamName && !t.is_deleted);
        }

        /// <summary>
        /// The teams (not deleted) where the user (type 0) or group (type 1) is an active member:
        /// with ADMIN, those where it holds admin rights; with MEMBER, those where it holds member rights;
        /// with ALL, every one; with NONE, none.
        /// </summary>
        public IQueryable<team> AllTeamsBelong(int userGroupId, byte type, TeamListingMode mode)
        {
            bool all = mode == TeamListingMode.ALL;
            bool admin = (mode & TeamListingMode.ADMIN) != 0;
            bool member = (mode & TeamListingMode.MEMBER) != 0;
            return Context.team_member
                .Where(m => m.user_group_id == userGroupId && m.type == type && m.leave_date == null && !m.team.is_deleted
                    && (all
                        || admin && m.admin_rights != TeamAdminRights.None
                        || member && m.member_rights != TeamMemberRights.None))
                .Select(m => m.team)
                .Distinct();
        }

        /// <summary>
        /// The users who are active members (in person, type 0) of every one of the teams (not deleted).
        /// </summary>
        public IQueryable<cf_users> GetCommonTeamMembers(List<int> teamIds)
        {
            int teamCount = teamIds.Distinct().Count();
            return Context.cf_users.Where(u => u.team_member
                .Where(m => m.type == 0 && m.leave_date == null && !m.team.is_deleted && teamIds.Contains(m.team_id))
                .Select(m => m.team_id).Distinct().Count() == teamCount);
        }

        public team GetFirstTeamByName(string name)
        {
            return All.FirstOrDefault(t => t.name == name && !t.is_deleted);
        }
    }
}
