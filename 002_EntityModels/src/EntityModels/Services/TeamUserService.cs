/*
 * Answers team-membership questions for users and flattens team memberships into per-user
 * TeamUserDC records. A team_member row of type 0 holds a user id in user_group_id, and a row of
 * type 1 holds a group id that counts for every user in that activated group. Only rows with a
 * null leave_date are active. Rights filters use HasFlag on the admin or member rights enum. When
 * one user reaches a team through several rows, the conversion helpers merge those rows into one
 * record, joining the teams, the rows and the OR-ed rights.
 */
using QuaraZo.EntityModels.EntityViewModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels.Services
{
    public class TeamUserService
    {
        IEntityContext _appContext;

        public TeamUserService(IEntityContext appContext)
        {
            _appContext = appContext;
        }

        private cf_users GetUserById(int userId)
        {
            return cf_users.GetSingleUserById(_appContext, userId);
        }

        private List<int> GetUserGroupIds(cf_users user)
        {
            return user.cf_usergroups.Where(g => g.is_activated == 1)
                                     .Select(g => g.group_id)
                                     .ToList();
        }

        /// <summary>
        /// Shared predicate for the in-memory checks: a direct row for the user or a row for one of
        /// the user's active groups, still active, and carrying each requested flag. A null flag
        /// skips that test. It is a Func, so it runs as LINQ to Objects wherever it is used.
        /// </summary>
        private Func<team_member, bool> GetMemberCriteria(
            int userId,
            List<int> userGroupIds,
            TeamAdminRights? adminFlag = null,
            TeamMemberRights? memberFlag = null)
        {
            return m => (m.type == 0 && m.user_group_id == userId || m.type == 1 && userGroupIds.Contains(m.user_group_id))
                     && m.leave_date == null
                     && (adminFlag == null || m.admin_rights.HasFlag(adminFlag.Value))
                     && (memberFlag == null || m.member_rights.HasFlag(memberFlag.Value));
        }

        public bool IsUserInTeam(
            team team,
            cf_users user,
            TeamAdminRights? adminFlag = null,
            TeamMemberRights? memberFlag = null)
        {
            // A missing or deactivated user belongs to no team, whatever the rows say.
            if (user == null || !user.IsActivated)
                return false;

            var userGroupIds = GetUserGroupIds(user);

            return team.team_member.Any(GetMemberCriteria(user.user_id, userGroupIds, adminFlag, memberFlag));
        }

        public bool IsUserInTeam(team team, int userId)
        {
            var user = GetUserById(userId);

            return IsUserInTeam(team, user);
        }

        public bool IsUserInTeamWithAdminRights(team team, cf_users user, TeamAdminRights adminFlag)
        {
            return IsUserInTeam(team, user, adminFlag);
        }

        public bool IsUserInTeamWithAdminRights(team team, int userId, TeamAdminRights adminFlag)
        {
            var user = GetUserById(userId);

            return IsUserInTeam(team, user, adminFlag);
        }

        public bool IsUserInTeamWithMemberRights(team team, cf_users user, TeamMemberRights memberFlag)
        {
            return IsUserInTeam(team, user, memberFlag: memberFlag);
        }

        public bool IsUserInTeamWithMemberRights(team team, int userId, TeamMemberRights memberFlag)
        {
            var user = GetUserById(userId);

            return IsUserInTeam(team, user, memberFlag: memberFlag);
        }

        public bool IsUserInTeamAndCanViewTask(team team, int userId)
        {
            var user = GetUserById(userId);

            TeamAdminRights? adminFlag = null;
            // With HideUninvolvedTasks set, plain membership is not enough: the user must also
            // hold the ViewTask admin right. Otherwise any active membership passes.
            if (team.settings.HasFlag(TeamSettings.HideUninvolvedTasks))
            {
                adminFlag = TeamAdminRights.ViewTask;
            }

            return IsUserInTeam(team, user, adminFlag);
        }

        public List<int> GetAllTeamIdsForUser(int userId)
        {
            var user = GetUserById(userId);

            // An unknown user id gives an empty list rather than null.
            if (user == null)
                return new List<int>();

            var userGroupIds = GetUserGroupIds(user);

            // Same direct-or-group test as GetMemberCriteria, written inline so it stays a query
            // on the team_member set.
            var members = _appContext.GetPersistenceContext().team_member
                        .Where(
                            m => (m.type == 0 && m.user_group_id == user.user_id || m.type == 1 && userGroupIds.Contains(m.user_group_id))
                            && m.leave_date == null
                        );

            return members.Select(t => t.team_id).Distinct().ToList();
        }

        /// <summary>
        /// All the given users' ids and group ids are pooled, so a team is returned if any one of
        /// them belongs to it; Distinct keeps each team id once.
        /// </summary>
        public List<int> GetAllTeamIdsForAnyUsers(List<cf_users> users)
        {
            var userIds = users.Select(u => u.user_id).ToList();
            var userGroupIds = users.SelectMany(u => GetUserGroupIds(u))
                                    .Distinct()
                                    .ToList();

            var members = _appContext.GetPersistenceContext().team_member
                        .Where(
                            m => (m.type == 0 && userIds.Contains(m.user_group_id) || m.type == 1 && userGroupIds.Contains(m.user_group_id))
                            && m.leave_date == null
                        );

            return members.Select(t => t.team_id).Distinct().ToList();
        }

        /// <summary>
        /// The list only ever holds entries for one user, and every matching row is merged into
        /// that entry, so the result is the user's combined membership. It is null when the user is
        /// not found or has no active row in the team.
        /// </summary>
        public TeamUserDC GetTeamUserDC(
            team team,
            int userId)
        {
            var list = new List<TeamUserDC>();

            var user = GetUserById(userId);

            if (user != null)
            {
                var userGroupIds = GetUserGroupIds(user);

                var members = team.team_member.Where(m =>
                    (m.type == 0 && m.user_group_id == user.user_id || m.type == 1 && userGroupIds.Contains(m.user_group_id))
                    && m.leave_date == null
                );

                foreach (var member in members)
                {
                    MergeToDataContractsList(list, user, member);
                }
            }

            return list.FirstOrDefault();
        }

        public List<int> GetAllTeamIdsWhereUserIsManagerOrAbove(cf_users user)
        {
            var userGroupIds = GetUserGroupIds(user);

            // Manager or above means an admin rights value that includes All, or member rights of
            // MANAGER or higher; that comparison uses the numeric order of the TeamMemberRights
            // values.
            var members = _appContext.GetPersistenceContext().team_member
                .Where(m => (
                      (
                        m.type == 0 && m.user_group_id == user.user_id
                        ||
                        m.type == 1 && userGroupIds.Contains(m.user_group_id)
                      )
                      &&
                      m.leave_date == null
                      &&
                      (
                        m.admin_rights.HasFlag(TeamAdminRights.All)
                        ||
                        m.member_rights >= TeamMemberRights.MANAGER
                      )
                   )
                );

            return members.Select(t => t.team_id).Distinct().ToList();
        }

        public List<team> GetAllActiveTeamsForUser(
            cf_users user,
            TeamAdminRights? adminFlag,
            TeamMemberRights? memberFlag = null)
        {
            var userGroupIds = GetUserGroupIds(user);

            // Because GetMemberCriteria is a Func, the Where runs in memory over the team_member
            // rows; AsQueryable only wraps that result before deleted teams are dropped and
            // Distinct removes repeats.
            var teams = _appContext.GetPersistenceContext().team_member.
                                Where(GetMemberCriteria(user.user_id, userGroupIds, adminFlag, memberFlag))
                                .Select(m => m.team)
                                .AsQueryable().Where(t => t.is_deleted == false);

            return teams.Distinct().ToList();
        }

        public List<TeamUserDC> GetAllTeamUsers(
            team team)
        {
            return ConvertMemberToTeamUserDC(team.GetActiveTeamMembers().ToList());
        }

        public List<TeamUserDC> GetAllTeamUsersWithMemberRights(team team, TeamMemberRights? flag)
        {
            return ConvertMemberToTeamUserDC(
                        team.GetActiveTeamMembers().ToList(),
                        memberFlag: flag);
        }

        /// <summary>
        /// Unlike GetAllTeamUsersWithMemberRights, which filters each row before merging, this
        /// filters on the rights merged across all of a user's rows. A user with one row holding
        /// flag A and another holding flag B therefore passes a check for A|B. Roles are gathered
        /// from every row and de-duplicated by id.
        /// </summary>
        public List<TeamUserDC> GetAllTeamUsersWithMemberRightsIncludingRole(team team, TeamMemberRights? flag)
        {
            var teamUserList = GetAllTeamUsers(team);
            foreach (var user in teamUserList)
            {
                user.team_role = user.team_member.SelectMany(m => m.team_role).DistinctBy(r => r.id).ToList();
            }

            return teamUserList.Where(u => flag == null || u.MemberRights.HasFlag(flag.Value)).ToList();
        }

        public List<TeamUserDC> GetAllTeamUsersWithAdminRights(team team, TeamAdminRights? flag)
        {
            return ConvertMemberToTeamUserDC(
                        team.GetActiveTeamMembers().ToList(),
                        adminFlag: flag);
        }

        public List<TeamUserDC> GetAllTeamUsers(List<int> teamIds)
        {
            return ConvertMemberToTeamUserDC(team.GetAllMembersInTeams(_appContext, teamIds));
        }

        /// <summary>
        /// Keeps users whose merged team list is as long as teamIds. For teams 3 and 7, a user in
        /// both has two teams and is kept, while a user only in 3 is dropped.
        /// </summary>
        public ICollection<cf_users> GetCommonTeamUsers(List<int> teamIds)
        {
            return GetAllTeamUsers(teamIds)
                                .Where(u => u.team.Count == teamIds.Count())
                                .OrderBy(u => u.Name)
                                .Select(u => u.cf_users)
                                .ToList();
        }

        /// <summary>
        /// Each row must pass the flag filters before its users are taken. A type 0 row adds its
        /// user if found and activated. A type 1 row adds every activated user of its group, and
        /// only when the group itself is found and activated. Rows of any other type are ignored. A
        /// user reached through several rows ends up as one merged entry.
        /// </summary>
        private List<TeamUserDC> ConvertMemberToTeamUserDC(
            List<team_member> members,
            TeamAdminRights? adminFlag = null,
            TeamMemberRights? memberFlag = null)
        {
            var teamUserList = new List<TeamUserDC>();

            foreach (var member in members)
            {
                if ((adminFlag == null || member.admin_rights.HasFlag(adminFlag.Value)) &&
                    (memberFlag == null || member.member_rights.HasFlag(memberFlag.Value)))
                {
                    if (member.type == 0)
                    {
                        var user = GetUserById(member.user_group_id);
                        if (user != null && user.IsActivated)
                        {
                            MergeToDataContractsList(teamUserList, user, member);
                        }
                    }
                    else if (member.type == 1)
                    {
                        var group = cf_usergroups.GetGroupById(_appContext, member.user_group_id);
                        if (group != null && group.is_activated == 1)
                        {
                            foreach (var user in group.cf_users.Where(u => u.IsActivated))
                            {
                                MergeToDataContractsList(teamUserList, user, member);
                            }
                        }
                    }
                }
            }

            return teamUserList;
        }

        /// <summary>
        /// Entries are matched by user id. A repeat row adds its team only if no team with that id
        /// is already listed, always adds the row itself, and ORs in its rights; for example,
        /// ViewTask on one row and another admin flag on a second give both.
        /// </summary>
        private void MergeToDataContractsList(List<TeamUserDC> teamUserList, cf_users user, team_member member)
        {
            var userInList = teamUserList.FirstOrDefault(u => u.UserId == user.user_id);

            if (userInList != null)
            {
                if (!userInList.team.Any(t => t.id == member.team.id)) userInList.team.Add(member.team);

                userInList.team_member.Add(member);
                userInList.MemberRights |= member.member_rights;
                userInList.AdminRights |= member.admin_rights;
            }
            else
            {
                teamUserList.Add(ConvertToDataContracts(user, member));
            }
        }

        private TeamUserDC ConvertToDataContracts(cf_users user, team_member member)
        {
            // The display name falls back to username when displayname is null or empty.
            return new TeamUserDC
            {
                UserId = user.user_id,
                Name = string.IsNullOrEmpty(user.displayname) ? user.username : user.displayname,
                Sid = user.sid,
                team = new List<team>() { member.team },
                cf_users = user,
                team_member = new List<team_member>() { member },
                MemberRights = member.member_rights,
                AdminRights = member.admin_rights
            };
        }
    }
}
