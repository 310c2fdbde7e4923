/*
 * Builds audit-trail events for team operations. Some are failure events for rejected requests.
 * Others come from before/after snapshot pairs that turn a successful change into events. Each
 * Before method reads the team from the repository and returns a model snapshot, or null when
 * auditing is off or the team is missing. The matching After method rereads the team, compares it
 * with that snapshot, and records events only when the snapshot is non-null. Events from one user
 * action share a Guid action id. Every recording path reads the user agent and identity from
 * HttpContext.Current, so it needs a live HTTP request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using FormsModel.Api.DataContract;
using Forms.Auditing.Model;
using Obnevio.AuditTrail.Models;
using Forms.Auditing.Event;
using Forms.Persistence.EntityFramework.Repositories;
using LfFormLogging = QuaraZo.CommonUtils.FormsLoggingService;
using Forms.Auditing.Service;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.CommonUtils.Exceptions;

namespace E_Forms.Classes
{
    /// <summary>
    /// Holds only static helpers and no instance state. The one shared field is the role table
    /// below, which shown code only reads and which fixes how rights map to AuditSecurityRoles
    /// values.
    /// </summary>
    public class AuditTeamHelper
    {
        /// <summary>
        /// Bit values for the three rights a member can hold; they are combined with |, so Admin
        /// plus Member is 5. None (0) is the starting value before any right is added.
        /// </summary>
        private enum AuditSecurityRole
        {

            None = 0,
            Admin = 1,
            Manager = 2,
            Member = 4
        }

        /// <summary>
        /// The position in this list, not the bit value, becomes the AuditSecurityRoles value
        /// returned by GetSecurityRoles: Admin is 0, Manager 1, Member 2, Admin|Manager 3,
        /// Member|Admin 4, Member|Manager 5 and all three 6. Reordering or inserting entries
        /// changes every recorded value after that point. None is not listed, so a member with no
        /// rights maps to -1.
        /// </summary>
        private static List<AuditSecurityRole> SecurityRolesList = new List<AuditSecurityRole> {
            AuditSecurityRole.Admin,
            AuditSecurityRole.Manager,
            AuditSecurityRole.Member,
            AuditSecurityRole.Admin | AuditSecurityRole.Manager,
            AuditSecurityRole.Member | AuditSecurityRole.Admin,
            AuditSecurityRole.Member | AuditSecurityRole.Manager,
            AuditSecurityRole.Admin | AuditSecurityRole.Manager | AuditSecurityRole.Member
        };

        /// <summary>
        /// Tells ExecuteAuditForAllTeamChanges where a full diff came from. Only ImportTeamAndMerge
        /// changes its behaviour, by letting a team options event be recorded when task visibility
        /// differs.
        /// </summary>
        private enum AuditTeamChangesType
        {
            /// <summary>
            /// Passed by ExecuteAuditAfterPostUpdate when the submitted update carries members or
            /// roles.
            /// </summary>
            FromTeamOptionDlg,
            ImportTeamAndNew, // imported team is new - no team named like the imported name
            ImportTeamAndMerge // imported team will merge with local team - there is local team named like the imported team
        }

        /// <summary>
        /// Records a failed team export. The team id is read from the TeamId value of the given
        /// request. A missing or empty value records nothing, and a non-numeric one makes int.Parse
        /// throw. The team name is loaded through Team.GetDataFromDb before the event is built.
        /// </summary>
        public static void AuditTeamExportFail(
            HttpContext context,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return;
            }

            if (string.IsNullOrEmpty(context.Request["TeamId"])) {
                return;
            }

            var teamId = int.Parse(context.Request["TeamId"]);

            var teamEntity = new Team();
            teamEntity.GetDataFromDb(teamId);

            var auditTeam = new AuditTeamModel(teamId,
                teamEntity.Name);
            FormsAuditEventFactory.TeamExport(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeam).RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed group member synchronization. An empty sid, or the word all in any
        /// letter case, is recorded as a sync of all groups. Otherwise the group is looked up by
        /// sid and must exist with is_activated equal to 1. If it does not, this method throws a
        /// group-not-found exception carrying the sid instead of recording anything.
        /// </summary>
        public static void AuditSynchronizeGroupMembersTriggerFail(
            IEntityContext appContext,
            string groupSid,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return;
            }

            // IsNullOrEmpty runs first, so ToLower never sees null; ToLower makes All, ALL and all
            // equivalent.
            if (string.IsNullOrEmpty(groupSid) || groupSid.ToLower() == "all") {
                FormsAuditEventFactory.SynchronizeGroupMembersTrigger(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, AuditSynchronizeGroupType.AllGroups)
                    .RecordFailure(errorCode);
                return;
            }

            var group = cf_usergroups.GetGroupBySid(appContext, groupSid);
            if (group != null && group.is_activated == 1) {
                FormsAuditEventFactory.SynchronizeGroupMembersTrigger(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, AuditSynchronizeGroupType.SpecificGroup, group.full_group_name)
                    .RecordFailure(errorCode);
            } else {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserGroup_SyncGroup_GroupNotFound,
                    groupSid);
            }
        }

        /// <summary>
        /// Records a failed team creation from the submitted values. A team without an id yet
        /// (null) is recorded with id -1.
        /// </summary>
        public static void AuditTeamCreateFail(
            int? teamId,
            string teamName,
            string description,
            AuditTaskVisibility auditTaskVisibility,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return;
            }

            var teamModel = new AuditTeamModel(teamId ?? -1, teamName, description, auditTaskVisibility);
            FormsAuditEventFactory.TeamCreate(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, teamModel).RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed team deletion from a model the caller built, of the shape
        /// ExecuteAuditBeforePostDeleteTeam returns. A null model records nothing.
        /// </summary>
        public static void AuditTeamDeleteFail(AuditTeamModel teamModel,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || teamModel == null) {
                return;
            }

            FormsAuditEventFactory.TeamDelete(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, teamModel).RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed bulk member add; nothing is recorded when the team is missing or
        /// soft-deleted. Each submitted member becomes an audit model built from its account name,
        /// sid and type. Its admin and member rights are folded by GetSecurityRoles, and its role
        /// names are joined by GetRolesString. A null member list still records the event, with an
        /// empty member list.
        /// </summary>
        public static void AuditTeamMemberAddFail(
            ITeamRepository teamRepository,
            int teamId,
            TeamMemberDCList teamMemberDCList,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeam = new AuditTeamModel(teamId, team.name);

            var auditTeamMemberModels = new List<AuditTeamMemberModel>();
            if (teamMemberDCList != null) {
                foreach (var member in teamMemberDCList) {
                    var account = member.Account;
                    var auditTeamMemberModel = new AuditTeamMemberModel(account.FullName, account.Sid,
                        (AuditMemberType) (int) account.AccountType);
                    auditTeamMemberModel.SecurityRoles = GetSecurityRoles((TeamAdminRights) member.AdminRights,
                        (TeamMemberRights) member.MemberRights);
                    // When Roles is null the null-conditional yields null, and GetRolesString
                    // turns that into an empty string.
                    auditTeamMemberModel.Roles = GetRolesString(member.Roles?.Select(r => r.Name));
                    auditTeamMemberModels.Add(auditTeamMemberModel);
                }
            }


            FormsAuditEventFactory.TeamMemberAddBulk(HttpContext.Current.Request.UserAgent,
                    HttpContext.Current.User.Identity, auditTeam, auditTeamMemberModels)
                .RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed member removal for a member model the caller captured earlier. A null
        /// member, or a team that is missing or soft-deleted, records nothing.
        /// </summary>
        public static void AuditTeamMemberRemoveFail(
            ITeamRepository teamRepository,
            int teamId,
            AuditTeamMemberModel deletedMember,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || deletedMember == null) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeam = new AuditTeamModel(team.id,
                team.name);
            FormsAuditEventFactory.TeamMemberRemove(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeam, deletedMember).RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed role change. No role details are available here, so one empty
        /// AuditTeamRoleModel is passed as both the old and the new value.
        /// </summary>
        public static void AuditTeamRoleChangeFail(
            ITeamRepository teamRepository,
            int teamId,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeam = new AuditTeamModel(teamId,
                team.name);
            var teamRoleModel = new AuditTeamRoleModel();
            FormsAuditEventFactory.TeamRoleChange(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeam, teamRoleModel, teamRoleModel)
                .RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed role deletion with the caller's role model. It is skipped when that
        /// model is null or the team is gone.
        /// </summary>
        public static void AuditTeamRoleDeleteFail(
            ITeamRepository teamRepository,
            int teamId,
            AuditTeamRoleModel roleModel,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || roleModel == null) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeam = new AuditTeamModel(teamId,
                team.name);
            FormsAuditEventFactory.TeamRoleDelete(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeam, roleModel).RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed options change, passing the old team model as both the before and after
        /// values.
        /// </summary>
        public static void AuditTeamOptionsChangeFail(
            AuditTeamModel oldTeamModel,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || oldTeamModel == null) {
                return;
            }

            FormsAuditEventFactory.TeamOptionsChange(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, oldTeamModel, oldTeamModel).RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed change to a member's roles. The member model is used as both old and
        /// new values, and the team name is the one currently stored.
        /// </summary>
        public static void AuditTeamMemberRolesModifyFail(
            ITeamRepository teamRepository,
            int teamId,
            AuditTeamMemberModel teamMemberModel,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || teamMemberModel == null) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeamModel = new AuditTeamModel {
                Id = teamId,
                Name = team.name
            };
            FormsAuditEventFactory.TeamMemberRolesModify(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeamModel, teamMemberModel, teamMemberModel).RecordFailure(errorCode);
        }

        /// <summary>
        /// Records a failed role add from the submitted name and description. Nothing is recorded
        /// when the team is missing or soft-deleted.
        /// </summary>
        public static void AuditTeamRoleAddFail(
            ITeamRepository teamRepository,
            int teamId,
            string roleName,
            string roleDescrption,
            FormsErrorCode errorCode) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeamModel = new AuditTeamModel {
                Id = teamId,
                Name = team.name
            };
            var auditTeamRoleModel = new AuditTeamRoleModel {
                RoleName = roleName,
                Description = roleDescrption
            };
            FormsAuditEventFactory.TeamRoleAdd(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeamModel, auditTeamRoleModel).RecordFailure(errorCode);
        }

        /// <summary>
        /// First half of the import audit pair; it returns null only when auditing is off. It looks
        /// for a non-deleted team with the imported name. If none exists, it returns an empty model
        /// with empty member and role lists rather than null, so ExecuteAuditAfterTeamImport still
        /// runs and treats every member and role as new. If one exists, the snapshot holds that
        /// team's fields and its non-deleted members and roles.
        /// </summary>
        public static AuditTeamModel ExecuteAuditBeforeTeamImport(
            IEntityContext appContext,
            string teamName) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return null;
            }

            var teamRepository = new TeamRepository(appContext);
            // Names are compared with ==, and FirstOrDefault takes the first match if several
            // non-deleted teams share the name.
            var existingTeamImportTo = teamRepository.GetTeamsByFilter(f => f.name == teamName && !f.is_deleted).FirstOrDefault();
            if (existingTeamImportTo == null) {
                return new AuditTeamModel {
                    AuditTeamMemberModels = new List<AuditTeamMemberModel>(),
                    AuditTeamRoleModels = new List<AuditTeamRoleModel>()

                };
            }

            // settings is cast through int to AuditTaskVisibility, so both must keep matching
            // numeric values. Member entries are null wherever ConvertToAuditTeamMemberModel
            // cannot find the user or group, since Select keeps them.
            var teamModel = new AuditTeamModel(existingTeamImportTo.id, existingTeamImportTo.name, existingTeamImportTo.description, (AuditTaskVisibility)(int)existingTeamImportTo.settings)
            {
                AuditTeamMemberModels = existingTeamImportTo.team_member.Where(m => !m.is_deleted).Select(member => ConvertToAuditTeamMemberModel(appContext, member)).ToList(),
                AuditTeamRoleModels = existingTeamImportTo.team_role.Where(r => !r.is_deleted).Select(role => new AuditTeamRoleModel(role.id, role.name, role.description)).ToList()
            };
            return teamModel;
        }

        /// <summary>
        /// Second half of the import pair; a null snapshot records nothing. It records one
        /// TeamImport event for the committed team, then the detailed member and role changes, all
        /// under one new action id. mergeTeam picks the change type, which matters only for whether
        /// a task visibility change is recorded.
        /// </summary>
        public static void ExecuteAuditAfterTeamImport(
            IEntityContext appContext,
            AuditTeamModel oldTeamModel,
            team teamAfterCommit,
            bool mergeTeam) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || oldTeamModel == null) {
                return;
            }

            // Shared by the import event and every event ExecuteAuditForAllTeamChanges records, so
            // they read as one action.
            var actionId = Guid.NewGuid();
            var teamModel = new AuditTeamModel(teamAfterCommit.id, teamAfterCommit.name, teamAfterCommit.description, (AuditTaskVisibility)(int)teamAfterCommit.settings);

            FormsAuditEventFactory.TeamImport(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, teamModel, actionId)
                .Record();

            AuditTeamChangesType changesType =
                mergeTeam ? AuditTeamChangesType.ImportTeamAndMerge : AuditTeamChangesType.ImportTeamAndNew;
            ExecuteAuditForAllTeamChanges(appContext, oldTeamModel, teamAfterCommit, actionId, changesType);
        }

        /// <summary>
        /// Get a list of team members from a collection of team members.
        /// </summary>
        /// <param name="appContext">The Forms context.</param>
        /// <param name="teamMembersCollection">The collection of team members.</param>
        /// <returns> A list of <see cref="AuditTeamMemberModel"/></returns>
        public static List<AuditTeamMemberModel> GetAuditTeamMemberList(
            IEntityContext appContext,
            ICollection<team_member> teamMembersCollection) {
            var auditTeamMemberModels = new List<AuditTeamMemberModel>();
            foreach (var member in teamMembersCollection) {
                var auditMemberModel = ConvertToAuditTeamMemberModel(appContext, member);
                // Members are not filtered by is_deleted here. Any member whose user or group
                // lookup returns nothing is left out instead of adding a null entry.
                if (auditMemberModel != null) {
                    auditTeamMemberModels.Add(auditMemberModel);
                }
            }

            return auditTeamMemberModels;
        }

        /// <summary>
        /// Flattens a team_member row into an audit model. Rights are folded into one security-role
        /// value, and role names become a sorted, comma-joined string over all linked roles,
        /// deleted or not. Name, display name and sid come from the user table when type equals
        /// AuditMemberType.User, and from the group table for any other type. Returns null for a
        /// null member or when the lookup finds nothing.
        /// </summary>
        public static AuditTeamMemberModel ConvertToAuditTeamMemberModel(IEntityContext appContext, team_member member) {
            if (member == null) {
                return null;
            }

            var securityRole = GetSecurityRoles(member.admin_rights, member.member_rights);
            var roles = GetRolesString(member.team_role.Select(r => r.name));

            if (member.type == (int) AuditMemberType.User) {
                var user = cf_users.GetSingleUserById(appContext, member.user_group_id);
                if (user != null) {
                    return new AuditTeamMemberModel(user.username, user.displayname, user.sid, member.id,
                        member.user_group_id,
                        (AuditMemberType) member.type, securityRole, roles);
                }
            } else {
                // assume it is a group
                var group = cf_usergroups.GetGroupById(appContext, member.user_group_id);
                if (group != null) {
                    return new AuditTeamMemberModel(group.full_group_name, group.friendly_name, group.sid, member.id,
                        member.user_group_id,
                        (AuditMemberType) member.type, securityRole, roles);
                }
            }

            return null;
        }

        /// <summary>
        /// Pairs the old and new security roles and role strings into change records. Both models
        /// must be non-null because their properties are read directly.
        /// </summary>
        public static AuditTeamMemberChanges GetAuditTeamMemberChanges(AuditTeamMemberModel oldMember,
            AuditTeamMemberModel newMember) {
            var securityRolesChanges = new Change<AuditSecurityRoles?>(oldMember.SecurityRoles, newMember.SecurityRoles);
            var rolesChanges = new Change<string>(oldMember.Roles, newMember.Roles);
            return new AuditTeamMemberChanges(
                securityRolesChanges,
                rolesChanges);
        }

        /// <summary>
        /// Gets a list of team role from a collection of team roles.
        /// </summary>
        /// <param name="teamRolesCollection">The collection of team roles.</param>
        /// <returns> A list of <see cref="AuditTeamRoleModel"/></returns>
        public static List<AuditTeamRoleModel> GetAuditTeamRoleList(
            ICollection<team_role> teamRolesCollection) {
            // No is_deleted filter is applied; every role in the collection is copied with its id,
            // name and description.
            var auditTeamRoleModels = new List<AuditTeamRoleModel>();
            foreach (var role in teamRolesCollection) {
                var auditRoleModel = new AuditTeamRoleModel(role.id, role.name, role.description);
                auditTeamRoleModels.Add(auditRoleModel);
            }

            return auditTeamRoleModels;
        }

        /// <summary>
        /// Gets the audit team object of team that is about to be deleted
        /// </summary>
        public static AuditTeamModel ExecuteAuditBeforePostDeleteTeam(
            IEntityContext appContext,
            ITeamRepository teamRepository,
            int teamId) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return null;
            }

            // A missing or soft-deleted team is logged as a warning and yields null, which makes
            // ExecuteAuditAfterPostDeleteTeam record nothing.
            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(ExecuteAuditBeforePostDeleteTeam));
                return null;
            }

            // Only id and name are kept; the delete event is built from this snapshot and not from
            // the repository.
            return new AuditTeamModel(teamId, team.name);
        }

        /// <summary>
        /// Add audit entry when team is deleted
        /// </summary>
        public static void ExecuteAuditAfterPostDeleteTeam(
            AuditTeamModel teamModel) {
            // A null snapshot from the Before call means no event.
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || teamModel == null) {
                return;
            }

            FormsAuditEventFactory.TeamDelete(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, teamModel)
                .Record();
        }

        /// <summary>
        /// Add audit entry when team is created if subsequent changes were made (eg. roles, members, etc.)
        /// </summary>
        public static void ExecuteAuditAfterTeamCreate(IEntityContext appContext, ITeamRepository teamRepository, int? teamId) {
            // A null team id records nothing. Otherwise the team is read as now stored, so roles
            // and members added during creation are included.
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || teamId == null) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var teamModel = new AuditTeamModel(team.id, team.name, team.description,
                (AuditTaskVisibility)(int)team.settings);
            var teamMemberModels = new List<AuditTeamMemberModel>();
            var teamRoleModels = new List<AuditTeamRoleModel>();
            // Deleted members and roles are excluded, and members whose user or group lookup fails
            // are dropped.
            foreach (var member in team.team_member.Where(m => !m.is_deleted)) {
                var teamMemberModel = ConvertToAuditTeamMemberModel(appContext, member);
                if (teamMemberModel != null) {
                    teamMemberModels.Add(teamMemberModel);
                }
            }

            foreach (var role in team.team_role.Where(r => !r.is_deleted)) {
                var auditRoleModel = new AuditTeamRoleModel(role.id, role.name, role.description);
                teamRoleModels.Add(auditRoleModel);
            }

            var identity = HttpContext.Current.User.Identity;
            var userAgent = HttpContext.Current.Request.UserAgent;
            // One action id links the creation to the roles and members it brought. The team event
            // is recorded first, then the roles, then the members. The bulk calls are made even
            // when their lists are empty.
            var actionId = Guid.NewGuid();
            FormsAuditEventFactory.TeamCreate(userAgent,
                identity, teamModel, actionId).Record();
            FormsAuditEventFactory.TeamRoleAddBulk(userAgent,
                identity, teamModel, teamRoleModels, actionId).Record();
            FormsAuditEventFactory.TeamMemberAddBulk(userAgent,
                identity, teamModel, teamMemberModels, actionId).Record();
        }

        /// <summary>
        /// Gets the audit team object of the team that is to be updated
        /// </summary>
        public static AuditTeamModel ExecuteAuditBeforePostUpdate(
            IEntityContext appContext,
            ITeamRepository teamRepository,
            int teamId) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return null;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(ExecuteAuditBeforePostUpdate));
                return null;
            }

            // A full snapshot including members and roles, so the After call can diff them when
            // the update also touches membership. Member entries can be null where a lookup
            // failed.
            return new AuditTeamModel(teamId, team.name, team.description, (AuditTaskVisibility)(int)team.settings)
            {
                AuditTeamMemberModels = team.team_member.Where(m => !m.is_deleted).Select(member => ConvertToAuditTeamMemberModel(appContext, member)).ToList(),
                AuditTeamRoleModels = team.team_role.Where(r => !r.is_deleted).Select(role => new AuditTeamRoleModel(role.id, role.name, role.description)).ToList(),
            };
        }

        /// <summary>
        /// A null snapshot from ExecuteAuditBeforePostUpdate, or a missing team, records nothing.
        /// The branch below depends only on whether the submitted TeamDC has a Members or Roles
        /// collection, not on whether their contents differ from what is stored.
        /// </summary>
        public static void ExecuteAuditAfterPostUpdate(IEntityContext appContext, ITeamRepository teamRepository, int teamId, AuditTeamModel oldTeamModel, TeamDC teamDC) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || oldTeamModel == null) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            if (teamDC.Members != null || teamDC.Roles != null) {
                // if team options is updated via Team Options dialog, it is an atomic action, we need to link 
                // updated and the sub-actions together
                var newTeamModel = new AuditTeamModel(team.id, team.name, team.description,
                        (AuditTaskVisibility)(int)team.settings);
                var actionId = Guid.NewGuid();
                FormsAuditEventFactory.TeamOptionsChange(HttpContext.Current.Request.UserAgent,
                    HttpContext.Current.User.Identity, oldTeamModel, newTeamModel, actionId).Record();

                ExecuteAuditForAllTeamChanges(appContext, oldTeamModel, team, actionId, AuditTeamChangesType.FromTeamOptionDlg);
            } else {
                // if changes are made via other means (UI, API, etc.) we only need to record the team updated 
                // event
                var newTeamModel = new AuditTeamModel(team.id, team.name, team.description,
                    (AuditTaskVisibility)(int)team.settings);
                FormsAuditEventFactory.TeamOptionsChange(HttpContext.Current.Request.UserAgent,
                    HttpContext.Current.User.Identity, oldTeamModel, newTeamModel).Record();
            }
        }

        /// <summary>
        /// Snapshot for the add-member pair: a tuple of the current non-deleted member models and
        /// role models. Returns null when auditing is off or the team is missing, which makes the
        /// After call do nothing.
        /// </summary>
        public static Tuple<List<AuditTeamMemberModel>, List<AuditTeamRoleModel>> ExecuteAuditBeforeAddTeamMember(IEntityContext appContext,
            ITeamRepository teamRepository, int teamId) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return null;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(ExecuteAuditBeforeAddTeamMember));
                return null;
            }

            var auditTeamMemberModels =
                team.team_member.Where(m => !m.is_deleted)
                .Select(m => ConvertToAuditTeamMemberModel(appContext, m))
                .ToList();
            var auditTeamRoleModels =
                team.team_role.Where(r => !r.is_deleted).Select(r => new AuditTeamRoleModel(r.id, r.name, r.description))
                    .ToList();
            return new Tuple<List<AuditTeamMemberModel>, List<AuditTeamRoleModel>>(auditTeamMemberModels,
                auditTeamRoleModels);
        }

        /// <summary>
        /// Records only additions: members whose user_group_id was not in the snapshot, and roles
        /// whose name was not in it. Removals and rights changes are not examined. Both bulk events
        /// share one action id and are called even when nothing was added.
        /// </summary>
        public static void ExecuteAuditAfterAddTeamMember(IEntityContext appContext, ITeamRepository teamRepository, int teamId, TeamDC teamDC,
            Tuple<List<AuditTeamMemberModel>, List<AuditTeamRoleModel>> oldMemberAndRoleModels) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || oldMemberAndRoleModels == null) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var oldTeamMemberList = oldMemberAndRoleModels.Item1;
            var oldTeamRoleList = oldMemberAndRoleModels.Item2;
            var auditTeamMemberModelList = new List<AuditTeamMemberModel>();
            // Except returns the distinct ids present now but not before. For example, snapshot
            // ids 3 and 5 with current ids 3, 5 and 8 give just 8.
            var teamMemberIdSet = (from member in team.team_member where !member.is_deleted select member.user_group_id)
                .Except(from member in oldTeamMemberList select member.UserGroupId);

            foreach (var userGroupId in teamMemberIdSet) {
                // Each new id is looked up again to get its row, taking the first non-deleted
                // match.
                var teamMember = (from m in team.team_member where m.user_group_id == userGroupId && !m.is_deleted
                                  select m).FirstOrDefault();
                var teamMemberModel = ConvertToAuditTeamMemberModel(appContext, teamMember);
                if (teamMemberModel != null) {
                    auditTeamMemberModelList.Add(teamMemberModel);
                }
            }

            // handle roles newly added to the team
            var teamRoleIdSet =
                (from r in team.team_role where !r.is_deleted select r.name).Except(from r in oldTeamRoleList
                                                                                     select r.RoleName);
            // Roles are matched by name against the snapshot, not by id. For example, snapshot
            // roles A and B with current roles A, B and C give C. The string.Equals call below
            // compares names ordinally and case-sensitively.
            var newRoleList = new List<AuditTeamRoleModel>();
            foreach (var rName in teamRoleIdSet) {
                var teamRole = (from r in team.team_role where !r.is_deleted && string.Equals(r.name, rName) select r).FirstOrDefault();
                if (teamRole != null) {
                    var roleModel = new AuditTeamRoleModel(teamRole.id, teamRole.name, teamRole.description);
                    newRoleList.Add(roleModel);
                }
            }

            // Only the team id and name go into the team model for these events.
            var auditTeamModel = new AuditTeamModel(teamId, team.name);
            var actionId = Guid.NewGuid();
            FormsAuditEventFactory.TeamRoleAddBulk(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeamModel, newRoleList, actionId).Record();
            FormsAuditEventFactory.TeamMemberAddBulk(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeamModel, auditTeamMemberModelList, actionId).Record();
        }

        /// <summary>
        /// Gets the team member model of the team member that is to be deleted
        /// </summary>
        public static AuditTeamMemberModel ExecuteAuditBeforePostMemberDelete(
            IEntityContext appContext,
            ITeamRepository teamRepository,
            int teamId, int memberId) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return null;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(ExecuteAuditBeforePostMemberDelete));
                return null;
            }

            // memberId is the team_member row id. A missing or deleted member yields null from
            // ConvertToAuditTeamMemberModel, and the After call then records nothing.
            var member = (from m in team.team_member where m.id == memberId && !m.is_deleted select m).FirstOrDefault();
            return ConvertToAuditTeamMemberModel(appContext, member);
        }

        /// <summary>
        /// Records the delete event of the team member to be deleted
        /// </summary>
        public static void ExecuteAuditAfterPostMemberDelete(IEntityContext appContext, ITeamRepository teamRepository,
            int teamId, AuditTeamMemberModel deletedMember) {
            // The removed member is described by the caller's snapshot; the team is reread only to
            // confirm it still exists and to get its name.
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || deletedMember == null) {
                return;
            }

            var team = teamRepository.Find(teamId);

            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeamModel = new AuditTeamModel(team.id, team.name);
            FormsAuditEventFactory.TeamMemberRemove(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeamModel, deletedMember).Record();
        }

        /// <summary>
        /// Before handling member post, gets the team member being posted and the old team roles of the team (because we don't have access to
        /// new team roles at the point of handling member post - they are updated later by BL).
        /// </summary>
        public static Tuple<AuditTeamMemberModel, List<string>> AuditBeforeMemberPost(IEntityContext appContext,
            ITeamRepository teamRepository, int teamId, TeamMemberDC teamMemberDC) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return null;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(AuditBeforeMemberPost));
                return null;
            }

            // Only role names are kept; AuditAfterMemberPost compares names to find roles that the
            // post created.
            var oldTeamRolesList = (from r in team.team_role where !r.is_deleted select r.name).ToList();

            // The member is matched on the posted DC's Id against the team_member row id, skipping
            // deleted rows.
            var teamMember = (from m in team.team_member where m.id == teamMemberDC.Id && !m.is_deleted select m)
                .FirstOrDefault();
            return new Tuple<AuditTeamMemberModel, List<string>>(ConvertToAuditTeamMemberModel(appContext, teamMember),
                oldTeamRolesList);
        }

        /// <summary>
        /// Needs both parts of the tuple from AuditBeforeMemberPost. A null member model or a null
        /// role list records nothing. Role names present now but absent from the snapshot are
        /// recorded as added roles first. The member's role modification follows, both under one
        /// action id.
        /// </summary>
        public static void AuditAfterMemberPost(IEntityContext appContext, ITeamRepository teamRepository,
            AuditTeamMemberModel oldTeamMemberModel, List<string> oldTeamRolesList, int teamId,
            TeamMemberDC teamMemberDC) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || oldTeamMemberModel == null ||
                oldTeamRolesList == null) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeamModel = new AuditTeamModel {
                Id = teamId,
                Name = team.name,
            };
            // This lookup does not filter is_deleted, so the member's row is found even if it is
            // now marked deleted.
            var teamMember = (from m in team.team_member where m.id == teamMemberDC.Id select m).FirstOrDefault();
            AuditTeamMemberModel newTeamMemberModel =
                ConvertToAuditTeamMemberModel(appContext, teamMember);
            var identity = HttpContext.Current.User.Identity;
            var userAgent = HttpContext.Current.Request.UserAgent;
            var actionId = Guid.NewGuid(); // use one action id to tie together all events triggered by a single action

            // check if any new roles are added by this member change; if so we need to audit role add
            var teamRoleSet = from r in team.team_role where !r.is_deleted select r;
            // For example, snapshot names Approver, and current names Approver and Auditor, give
            // Auditor. Except also drops duplicate names.
            var rolesToAdd = (teamRoleSet.Select(r => r.name).Except(oldTeamRolesList)).ToList();
            if (rolesToAdd.Count != 0) {
                var rolesToAddModels = new List<AuditTeamRoleModel>();
                foreach (var roleName in rolesToAdd) {
                    // Each name is looked up again to get the role's id and description;
                    // FirstOrDefault picks the first non-deleted role with that name.
                    var teamRole = (from r in teamRoleSet where r.name == roleName select r).FirstOrDefault();
                    rolesToAddModels.Add(new AuditTeamRoleModel(teamRole.id, roleName, teamRole.description));
                }

                FormsAuditEventFactory.TeamRoleAddBulk(userAgent,
                    identity, auditTeamModel, rolesToAddModels, actionId).Record();
            }

            FormsAuditEventFactory.TeamMemberRolesModify(userAgent,
                identity, auditTeamModel,
                oldTeamMemberModel, newTeamMemberModel, actionId).Record();
        }

        /// <summary>
        /// Prepares member snapshots for a role about to be created, one per member named in the
        /// role DC. Each gets a RolesChanges pair whose old value is the current role string and
        /// whose new value is null, for AuditTeamMemberRolesModify to fill. Returns an empty list
        /// when auditing is off and null when the team is missing.
        /// </summary>
        public static List<AuditTeamMemberModel> GetAudtTeamMembersBeforeRoleCreate(IEntityContext appContext, ITeamRepository teamRepository,
            int teamId, TeamRoleDC teamRoleDC) {
            var auditTeamMemberModelList = new List<AuditTeamMemberModel>();
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return auditTeamMemberModelList;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(GetAudtTeamMembersBeforeRoleCreate));
                return null;
            }

            // Each DC member is resolved through FindActiveTeamMemberById using the account id and
            // account type.
            var teamMemberList = (from memberDC in teamRoleDC.Members
                                  let teamMember = team.FindActiveTeamMemberById(memberDC.Account.ID, memberDC.Account.AccountType)
                                  select teamMember).ToList();

            foreach (var teamMember in teamMemberList) {
                // GetAuditTeamMemberModel rereads the team and finds the row by id among
                // non-deleted members; a null result leaves that member out.
                var auditTeamMemberModel = GetAuditTeamMemberModel(appContext, teamRepository, teamId, teamMember.id, teamMember);
                if (auditTeamMemberModel != null) {
                    var rolesChange = new Change<string>(auditTeamMemberModel.Roles, null);
                    auditTeamMemberModel.TeamMemberChanges = new AuditTeamMemberChanges { RolesChanges = rolesChange };
                    auditTeamMemberModelList.Add(auditTeamMemberModel);
                }
            }

            return auditTeamMemberModelList;
        }

        /// <summary>
        /// Records the new role, then the role-string changes of the non-deleted members now linked
        /// to it, sharing one action id. A null member list records nothing.
        /// </summary>
        public static void ExecuteAuditAfterRoleCreate(IEntityContext appContext, ITeamRepository teamRepository,
            team_role role,
            List<AuditTeamMemberModel> auditTeamMemberModelList) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || auditTeamMemberModelList == null) {
                return;
            }

            // The team id and name come through role.team, so the role must be loaded with its
            // team.
            AuditTeamModel auditTeamModel = new AuditTeamModel(role.team.id, role.team.name);
            AuditTeamRoleModel auditTeamRoleModel = new AuditTeamRoleModel(role.id, role.name, role.description);
            var identity = HttpContext.Current.User.Identity;
            var userAgent = HttpContext.Current.Request.UserAgent;
            var actionId = Guid.NewGuid();
            FormsAuditEventFactory.TeamRoleAdd(userAgent,
                    identity, auditTeamModel, auditTeamRoleModel, actionId)
                .Record();

            AuditTeamMemberRolesModify(appContext, teamRepository, role.team_member.Where(m => !m.is_deleted).ToList(), auditTeamModel, auditTeamRoleModel,
                auditTeamMemberModelList, actionId);
        }

        /// <summary>
        /// Snapshot for a role update: the role as stored, plus the members whose role strings may
        /// change. Those are the current holders of the role and any members the DC assigns to it
        /// who do not hold it yet, found by id difference. Each carries its current role string as
        /// the old value. Returns null when auditing is off or the team is missing.
        /// </summary>
        public static Tuple<AuditTeamRoleModel, List<AuditTeamMemberModel>> ExecuteAuditBeforeRolePost(IEntityContext appContext,
            ITeamRepository teamRepository, int teamId, int roleId, TeamRoleDC teamRoleDC) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return null;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(ExecuteAuditBeforeRolePost));
                return null;
            }

            var teamRole = (from r in team.team_role where r.id == roleId && !r.is_deleted select r).FirstOrDefault();
            var auditTeamRoleModel = new AuditTeamRoleModel(teamRole.id, teamRole.name, teamRole.description);
            var auditTeamMemberModelList = GetAudtTeamMembersBeforeRoleChange(appContext, teamRepository, teamId, roleId);


            // The list is null only when GetAudtTeamMembersBeforeRoleChange could not find the
            // team.
            if (auditTeamMemberModelList != null) {
                var teamMemberSet = from memberDC in teamRoleDC.Members
                                    select team.FindActiveTeamMemberById(memberDC.Account.ID, memberDC.Account.AccountType);
                // For example, current holders with ids 4 and 7, and DC members with ids 4, 7 and
                // 9, give 9 as newly assigned.
                var teamMemberSetId = teamMemberSet.Select(m => m.id);
                var teamMemberModelListId = auditTeamMemberModelList.Select(m => m.Id);
                var newAddedMemberIds = (teamMemberSetId.Except(teamMemberModelListId)).ToList();

                foreach (var memId in newAddedMemberIds) {
                    var teamMember = (from m in team.team_member where m.id == memId && !m.is_deleted select m).FirstOrDefault();
                    var auditTeamMemberModel = GetAuditTeamMemberModel(appContext, teamRepository, teamId, teamMember.id, teamMember);
                    if (auditTeamMemberModel != null) {
                        var rolesChange = new Change<string>(auditTeamMemberModel.Roles, null);
                        auditTeamMemberModel.TeamMemberChanges = new AuditTeamMemberChanges { RolesChanges = rolesChange };
                        auditTeamMemberModelList.Add(auditTeamMemberModel);
                    }
                }
            }

            return new Tuple<AuditTeamRoleModel, List<AuditTeamMemberModel>>(auditTeamRoleModel,
                auditTeamMemberModelList);
        }

        /// <summary>
        /// Records the change from the snapshot role to the stored role, then checks each snapshot
        /// member's roles. Null snapshot parts or a missing team record nothing.
        /// </summary>
        public static void ExecuteAuditAfterRolePost(IEntityContext appContext, ITeamRepository teamRepository, int teamId,
            int roleId, AuditTeamRoleModel oldRoleModel, List<AuditTeamMemberModel> auditTeamMemberModelList) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || oldRoleModel == null ||
                auditTeamMemberModelList == null) {
                return;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                return;
            }

            var teamRole = (from r in team.team_role where r.id == roleId && !r.is_deleted select r).FirstOrDefault();
            var auditTeamRoleModel = new AuditTeamRoleModel(teamRole.id, teamRole.name, teamRole.description);
            // The team name is read through the role's team navigation rather than from the team
            // found above.
            var auditTeamModel = new AuditTeamModel(teamId, teamRole.team.name);
            var actionId = Guid.NewGuid();
            FormsAuditEventFactory.TeamRoleChange(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeamModel, oldRoleModel, auditTeamRoleModel, actionId)
                .Record();

            // The role's current team_member list, with no is_deleted filter, tells
            // AuditTeamMemberRolesModify who still holds the role. Snapshot members missing from
            // it take that method's fallback path.
            AuditTeamMemberRolesModify(appContext, teamRepository, teamRole.team_member.ToList(), auditTeamModel, auditTeamRoleModel,
                auditTeamMemberModelList, actionId);
        }

        /// <summary>
        /// Snapshot for a role delete: the role as stored and each non-deleted member holding it,
        /// with current role strings as old values. Returns null when auditing is off or the team
        /// is missing.
        /// </summary>
        public static Tuple<AuditTeamRoleModel, List<AuditTeamMemberModel>> ExecuteAuditBeforeRolePostDelete(IEntityContext appContext,
            ITeamRepository teamRepository, int teamId, int roleId) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return null;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(ExecuteAuditBeforeRolePostDelete));
                return null;
            }

            var teamRole = (from r in team.team_role where r.id == roleId && !r.is_deleted select r).FirstOrDefault();
            var auditTeamRoleModel = new AuditTeamRoleModel(teamRole.id, teamRole.name, teamRole.description);
            List<AuditTeamMemberModel> auditTeamMemberModelList = GetAudtTeamMembersBeforeRoleChange(appContext, teamRepository, teamId,
                roleId);
            return new Tuple<AuditTeamRoleModel, List<AuditTeamMemberModel>>(auditTeamRoleModel,
                auditTeamMemberModelList);
        }

        /// <summary>
        /// Records the role deletion, then the members' new role strings under the same action id.
        /// </summary>
        public static void ExecuteAuditAfterRolePostDelete(IEntityContext appContext, ITeamRepository teamRepository, int teamId,
            int roleId, AuditTeamRoleModel roleModel, List<AuditTeamMemberModel> auditTeamMemberModelList) {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || roleModel == null ||
                auditTeamMemberModelList == null) {
                return;
            }

            var team = teamRepository.Find(teamId);

            if (team == null || team.is_deleted) {
                return;
            }

            var auditTeamModel = new AuditTeamModel(teamId, team.name);
            var actionId = Guid.NewGuid();
            FormsAuditEventFactory.TeamRoleDelete(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, auditTeamModel, roleModel, actionId).Record();

            // Passing null as the member list sends every snapshot member through the fallback
            // lookup in AuditTeamMemberRolesModify. Each member is then recorded with roles
            // recomputed from the team, with no HasRolesChanged check.
            AuditTeamMemberRolesModify(appContext, teamRepository, null, auditTeamModel, roleModel, auditTeamMemberModelList,
                actionId);
        }

        /// <summary>
        /// Rereads the team and returns the audit model of its non-deleted member with the given
        /// row id. Returns null, with a warning logged, when the team is missing.
        /// </summary>
        private static AuditTeamMemberModel GetAuditTeamMemberModel(IEntityContext appContext, ITeamRepository teamRepository,
            int teamId, int memberId, team_member member) {
            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                    nameof(GetAuditTeamMemberModel));
                return null;
            }

            var teamMember = (from m in team.team_member where m.id == memberId && !m.is_deleted select m)
                .FirstOrDefault();
            return ConvertToAuditTeamMemberModel(appContext, teamMember);
        }

        /// <summary>
        /// Collects the non-deleted members linked to the role, each with a RolesChanges pair whose
        /// old value is the current role string and whose new value is null. Returns an empty list
        /// when auditing is off and null when the team is missing.
        /// </summary>
        private static List<AuditTeamMemberModel> GetAudtTeamMembersBeforeRoleChange(IEntityContext appContext,
            ITeamRepository teamRepository, int teamId, int roleId) {
            var auditTeamMemberModelList = new List<AuditTeamMemberModel>();
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled) {
                return auditTeamMemberModelList;
            }

            var team = teamRepository.Find(teamId);
            if (team == null || team.is_deleted) {
                LfFormLogging.Current.LogWarning(appContext,
                    string.Format(FormsResource.Properties.Resources.ERR_NO_TEAM_FOUND, teamId),
                        nameof(GetAudtTeamMembersBeforeRoleChange));
                return null;
            }

            var teamMemberList = (from r in team.team_role where r.id == roleId && !r.is_deleted select r).FirstOrDefault().team_member.Where(m => !m.is_deleted);
            foreach (var teamMember in teamMemberList) {
                var auditTeamMemberModel = GetAuditTeamMemberModel(appContext, teamRepository, teamId, teamMember.id, teamMember);
                if (auditTeamMemberModel != null) {
                    var rolesChange = new Change<string>(auditTeamMemberModel.Roles, null);
                    auditTeamMemberModel.TeamMemberChanges = new AuditTeamMemberChanges { RolesChanges = rolesChange };
                    auditTeamMemberModelList.Add(auditTeamMemberModel);
                }
            }

            return auditTeamMemberModelList;
        }

        /// <summary>
        /// Record the team member change event
        /// </summary>
        private static void AuditTeamMemberRolesModify(IEntityContext appContext, ITeamRepository teamRepository,
            List<team_member> teamMembers, AuditTeamModel teamModel, AuditTeamRoleModel roleModel,
            List<AuditTeamMemberModel> auditTeamMemberModelList, Guid actionId) {
            // Fills in the new side of each snapshot member's roles change and records the changed
            // ones in one bulk event. Each model must already carry
            // TeamMemberChanges.RolesChanges, as the Before methods set, and the models are
            // modified in place. A missing or deleted team records nothing.
            var team = teamRepository.Find(teamModel.Id);
            if (team == null || team.is_deleted) {
                return;
            }

            var oldTeamMemberList = new List<AuditTeamMemberModel>();
            string roles;
            foreach (var auditTeamMember in auditTeamMemberModelList) {
                // teamMembers holds the members linked to the role now; a member with a leave_date
                // set counts as not linked.
                var teamMember =
                    teamMembers?.Find(m => m.id == auditTeamMember.Id && m.leave_date == null);
                // This branch is also taken for every member when teamMembers is null. Such
                // members are recorded without comparing old and new roles.
                if (teamMember == null) {
                    // If the team_member no longer has the role, it is no longer in the teamMembers list -> we will have this branch
                    teamMember = (from m in team.team_member where m.id == auditTeamMember.Id && m.leave_date == null select m).FirstOrDefault();
                    // Only non-deleted roles count here, and the result is sorted so it matches
                    // the format of the stored string.
                    roles = GetRolesString(teamMember.team_role.Where(r => !r.is_deleted).Select(r => r.name));
                    auditTeamMember.Roles = roles;
                    auditTeamMember.TeamMemberChanges.RolesChanges.NewValue = roles;
                    // no reason to go to below logic; just log and continue
                    oldTeamMemberList.Add(auditTeamMember);
                    continue;
                }

                var teamRoles = teamMember.team_role.Where(r => !r.is_deleted).Select(x => x.name);

                // For example, a snapshot of Approver against current roles Approver and Auditor
                // differs, so the member is recorded with Approver, Auditor.
                if (!HasRolesChanged(teamRoles, auditTeamMember.Roles)) {
                    continue;
                }

                roles = GetRolesString(teamRoles);
                auditTeamMember.Roles = roles;
                auditTeamMember.TeamMemberChanges.RolesChanges.NewValue = roles;
                oldTeamMemberList.Add(auditTeamMember);
            }

            // Called even when no member changed, with an empty list.
            FormsAuditEventFactory.TeamMemberRolesModifyBulk(HttpContext.Current.Request.UserAgent,
                HttpContext.Current.User.Identity, teamModel, oldTeamMemberList, actionId).Record();
        }

        /// <summary>
        /// Sorts the names, then joins them with comma and space, so Reviewer and Approver give
        /// Approver, Reviewer, and null gives an empty string. Sorting lets strings from different
        /// snapshots be compared directly with != in ExecuteAuditForAllTeamChanges.
        /// </summary>
        public static string GetRolesString(IEnumerable<string> rolesName) {
            return rolesName == null ? string.Empty : string.Join(", ", rolesName.OrderBy(r => r));
        }

        /// <summary>
        /// Splits the stored string on commas and spaces, drops empty pieces, sorts both sides and
        /// compares them element by element. For example, Auditor and Approver against Approver,
        /// Auditor is unchanged, while Approver against Approver, Auditor has changed. rolesString
        /// must not be null.
        /// </summary>
        public static bool HasRolesChanged(IEnumerable<string> rolesEnum, string rolesString) {
            return !rolesEnum.OrderBy(a => a).SequenceEqual(rolesString.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(a => a));
        }

        /// <summary>
        /// Diffs a snapshot against the stored team and records every resulting event under the
        /// caller's action id. Members are matched by user_group_id and roles by role id, each over
        /// the union of old and new keys. Each key falls into at most one of added, removed or
        /// changed. The six bulk events are then called in a fixed order, roles before members,
        /// whether or not their lists are empty.
        /// </summary>
        private static void ExecuteAuditForAllTeamChanges(IEntityContext appContext, AuditTeamModel oldTeamModel,
            team currentTeam, Guid actionId, AuditTeamChangesType teamChangesType) {
            var newMembers = currentTeam.team_member?.Where(m => !m.is_deleted);
            var newMemberIds = newMembers?.Select(m => m.user_group_id);
            // For example, old ids 10 and 11 with new ids 11 and 12 give 10, 11 and 12. Then 12 is
            // added, 10 removed and 11 compared.
            var memberIdSet = newMemberIds?.Union(from m in oldTeamModel.AuditTeamMemberModels select m.UserGroupId);

            var auditTeamMemberModelNewList = new List<AuditTeamMemberModel>();
            var auditTeamMemberModelDeletedList = new List<AuditTeamMemberModel>();
            var auditTeamMemberModelChangedList = new List<AuditTeamMemberModel>();

            // Null only when currentTeam.team_member is null.
            if (memberIdSet != null) {
                // for all members related event
                foreach (var userGroupId in memberIdSet) {
                    // get old and new member info
                    var oldModel = (from m in oldTeamModel.AuditTeamMemberModels where m.UserGroupId == userGroupId select m)
                        .FirstOrDefault();
                    var newTeamMember = (from m in newMembers where m.user_group_id == userGroupId select m).FirstOrDefault();
                    var newModel = ConvertToAuditTeamMemberModel(appContext, newTeamMember);

                    // A member still present whose lookup now fails (newModel null) enters this
                    // branch and is not recorded anywhere.
                    if (oldModel != null && newTeamMember != null) {
                        // if some member info is updated instead of added or removed completely
                        if (newModel != null && (oldModel.SecurityRoles != newModel.SecurityRoles || oldModel.Roles != newModel.Roles)) {
                            var membersChange = GetAuditTeamMemberChanges(oldModel, newModel);
                            newModel.TeamMemberChanges = membersChange;
                            auditTeamMemberModelChangedList.Add(newModel);
                        }
                    } else if (oldModel == null && newModel != null) {
                        auditTeamMemberModelNewList.Add(newModel);
                    } else if (oldModel != null && newModel == null) {
                        auditTeamMemberModelDeletedList.Add(oldModel);
                    }
                }
            }


            // for all team role related event
            // get new roles
            var newRoles = currentTeam.team_role?.Where(r => !r.is_deleted);
            // gets both new and deleted ids
            var newRoleIdsInSet = newRoles?.Select(r => r.id).Union(from r in oldTeamModel.AuditTeamRoleModels
                                                                    select r.Id);

            var auditTeamRoleModelNewList = new List<AuditTeamRoleModel>();
            var auditTeamRoleModelDeletedList = new List<AuditTeamRoleModel>();
            var auditTeamRoleModelChangedList = new List<AuditTeamRoleChanges>();

            if (newRoleIdsInSet != null) {
                foreach (var roleId in newRoleIdsInSet) {
                    // get old and new role info
                    var oldRoleModel = (from r in oldTeamModel.AuditTeamRoleModels where r.Id == roleId select r)
                        .FirstOrDefault();
                    // Because matching is by id, a role whose name or description changed under
                    // the same id appears as changed rather than as removed plus added.
                    var newTeamRole = newRoles?.FirstOrDefault(r => r.id == roleId);

                    if (oldRoleModel != null && newTeamRole != null) {
                        // if some role info is updated instead of added or removed completely
                        if (oldRoleModel.RoleName != newTeamRole.name ||
                            oldRoleModel.Description != newTeamRole.description) {
                            var roleChange = new AuditTeamRoleChanges(
                                new Change<string>(oldRoleModel.RoleName, newTeamRole.name),
                                new Change<string>(oldRoleModel.Description, newTeamRole.description));
                            auditTeamRoleModelChangedList.Add(roleChange);
                        }
                    } else if (oldRoleModel == null && newTeamRole != null) {
                        var newRoleModel = new AuditTeamRoleModel(roleId, newTeamRole.name, newTeamRole.description);
                        auditTeamRoleModelNewList.Add(newRoleModel);
                    } else if (oldRoleModel != null && newTeamRole == null) {
                        auditTeamRoleModelDeletedList.Add(oldRoleModel);
                    }
                }
            }

            // Built from the stored team and used as the team of every event below.
            var newTeamModel = new AuditTeamModel(currentTeam.id, currentTeam.name, currentTeam.description,
                (AuditTaskVisibility)(int)currentTeam.settings);
            // Add an event for updating the team
            var identity = HttpContext.Current.User.Identity;
            var userAgent = HttpContext.Current.Request.UserAgent;
            // only when importing a team that merges with a local team
            if (teamChangesType == AuditTeamChangesType.ImportTeamAndMerge && oldTeamModel.TaskVisibility != newTeamModel.TaskVisibility) {
                // the team is updated - there may be changes due to the merged team
                FormsAuditEventFactory.TeamOptionsChange(userAgent,
                    identity, oldTeamModel, newTeamModel, actionId).Record();
            }

            // Order of the bulk calls: role adds, role deletes, role changes, then member adds,
            // member removals and member role changes.
            FormsAuditEventFactory.TeamRoleAddBulk(userAgent,
                identity, newTeamModel, auditTeamRoleModelNewList, actionId).Record();
            FormsAuditEventFactory.TeamRoleDeleteBulk(userAgent,
                identity, newTeamModel, auditTeamRoleModelDeletedList, actionId).Record();
            FormsAuditEventFactory.TeamRoleChangeBulk(userAgent,
                identity, newTeamModel, auditTeamRoleModelChangedList, actionId).Record();

            // add an event for adding new members to the team
            FormsAuditEventFactory.TeamMemberAddBulk(userAgent,
                identity, newTeamModel,
                auditTeamMemberModelNewList, actionId).Record();
            // add an event for remove members from the team
            FormsAuditEventFactory.TeamMemberRemoveBulk(userAgent,
                identity, newTeamModel, auditTeamMemberModelDeletedList,
                actionId).Record();

            FormsAuditEventFactory.TeamMemberRolesModifyBulk(userAgent,
                identity, newTeamModel,
                auditTeamMemberModelChangedList, actionId).Record();
        }

        /// <summary>
        /// Plain inequality of the folded security-role values.
        /// </summary>
        public static bool HasSecurityRolesChanged(AuditSecurityRoles oldRole, AuditSecurityRoles newRole) {
            return oldRole != newRole;
        }

        /// <summary>
        /// Get audit entry's security role
        /// </summary>
        /// <param name="adminRights">Team admin rights</param>
        /// <param name="memberRights">Team member rights</param>
        public static AuditSecurityRoles GetSecurityRoles(TeamAdminRights adminRights, TeamMemberRights memberRights) {
            // Admin comes from adminRights, and Manager and Member come from memberRights; each
            // right present adds its bit.
            AuditSecurityRole role = AuditSecurityRole.None;
            if (adminRights.HasFlag(TeamAdminRights.Admin)) {
                role |= AuditSecurityRole.Admin;
            }

            if (memberRights.HasFlag(TeamMemberRights.Manager)) {
                role |= AuditSecurityRole.Manager;
            }

            if (memberRights.HasFlag(TeamMemberRights.Member)) {
                role |= AuditSecurityRole.Member;
            }

            // For example, Admin and Member give 5, found at index 4, so 4 is returned as
            // AuditSecurityRoles. No rights gives 0, which is not in the list, so FindIndex
            // returns -1.
            return (AuditSecurityRoles)SecurityRolesList.FindIndex(s => s == role);
        }
    }
}
