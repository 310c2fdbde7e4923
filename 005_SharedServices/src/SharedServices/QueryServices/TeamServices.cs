/*
 * Exposes read and write operations on teams, their roles and their memberships, and turns team
 * entities into data contracts that carry only the fields the caller's field selectors ask for.
 * Write paths first load the team through CheckTeamAuthority, which keeps each loaded team in a
 * per-instance list so that nested calls change the same tracked entity, and which checks the
 * caller's admin-rights bit mask against the right the operation needs. Changes are made on the
 * entity graph in memory, and only Create, DeleteRole, DeleteMember and DeleteTeam hand work to
 * the repository directly. Read paths go through ConvertToDataContract, ConvertTeamMemberToDC and
 * ConvertTeamRoleToDC. The first of these caches results by team id, and each member and role
 * conversion reads its own selector from the same query parameters.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using FormsResource.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Linq.Expressions;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Instances keep caches of converted teams, loaded teams and the caller's admin rights, so one
    /// instance belongs to a single caller and a single request.
    /// </summary>
    public class TeamServices : ApiQueryServices
    {
        #region Constants

        /// <summary>
        /// Upper bound on team name length, applied by truncation in Update and FindUniqueTeamName,
        /// where it also leaves room for a numeric suffix.
        /// </summary>
        public const int TEAMNAME_MAX = 50;

        /// <summary>
        /// Team descriptions longer than this are cut to this many characters in Create and Update,
        /// with no error raised.
        /// </summary>
        public const int TEAMDESCRIPTION_MAX = 150;

        /// <summary>
        /// Role names are cut to this length by SanitizeTeamRoleName before any duplicate check, so
        /// two long names that share their first 50 characters count as duplicates.
        /// </summary>
        public const int ROLENAME_MAX = 50;

        /// <summary>
        /// Role descriptions are truncated to this length in CreateRole and UpdateRole.
        /// </summary>
        public const int ROLEDESCRIPTION_MAX = 1000;
        #endregion

        #region Private

        /// <summary>
        /// Backing field for _FieldSelector; it stays null until the property first reads it with
        /// query parameters present.
        /// </summary>
        private IFieldsSelector _fieldSelector;

        /// <summary>
        /// Field selection for teams and their nested members, roles and users; only the first
        /// constructor leaves it null, and most conversion paths dereference it.
        /// </summary>
        private ITeamQueryParameters _TeamQueryParameters;

        private TeamQueryObject _TeamQueryObject = new TeamQueryObject();

        private WorkerResumeQueryObject _WorkerResumeQueryObject = new WorkerResumeQueryObject();

        /// <summary>
        /// Conversion cache keyed by team id, filled at the end of ConvertToDataContract and never
        /// cleared, so it lives as long as this instance.
        /// </summary>
        private Dictionary<int, QuaraZo.SharedServices.DataContracts.TeamDC> _teamCache = new Dictionary<int, QuaraZo.SharedServices.DataContracts.TeamDC>();

        private UserServices _UserServices;

        /// <summary>
        /// Components to eager-load with teams in list queries, filled by PreloadComponents from
        /// the field selection.
        /// </summary>
        private TeamPreLoadingComponents _TeamPreLoadingMode;

        /// <summary>
        /// The caller's admin rights, taken from the first team membership CheckTeamAuthority looks
        /// up and then reused for every later check on this instance.
        /// </summary>
        private TeamAdminRights? cachedRights;

        /// <summary>
        /// Teams loaded by CheckTeamAuthority(int, ...); reusing them lets Update, UpdateMember,
        /// CreateRole and DeleteRole all change the same entity object within one request.
        /// </summary>
        private List<team> cachedTeam = new List<team>();

        #endregion

        #region Constructor

        /// <summary>
        /// Sets no query parameters and does not preload, so only members that avoid
        /// _TeamQueryParameters, _FieldSelector and UserServices can be used with this form.
        /// </summary>
        public TeamServices(IWebApiContext webApiContext)
        {
            _WebApiContext = webApiContext;
        }

        public TeamServices(IWebApiContext webApiContext, ITeamQueryParameters teamQueryParameters)
        {
            _TeamQueryParameters = teamQueryParameters;
            _WebApiContext = webApiContext;
            PreloadComponents();
        }

        /// <summary>
        /// Builds query parameters from four field-list strings for teams, members, roles and
        /// users, then derives the preload components from them.
        /// </summary>
        public TeamServices(IWebApiContext webApiContext, string team_fields, string member_fields, string role_fields, string user_fields)
        {
            _TeamQueryParameters = new TeamQueryParameters(team_fields, member_fields, role_fields, user_fields);

            _WebApiContext = webApiContext;
            PreloadComponents();
        }

        /// <summary>
        /// Turns the field selection into eager-load components: member loading is added when
        /// role-level Roles or team-level Members are requested, and user loading when role-level
        /// User is requested; TeamMember can be added twice when both conditions hold.
        /// </summary>
        protected void PreloadComponents()
        {
            TeamDC t = new TeamDC();
            _TeamPreLoadingMode = new TeamPreLoadingComponents();
            _TeamPreLoadingMode.Components = new List<TeamComponents>();

            // The expressions passed to IsSelected only name a property for the selector to match;
            // the TeamMemberDC instances they build are never used.
            if (_TeamQueryParameters.GetTeamRoleQueryParameters().IsSelected<TeamRoleDCList>(() => new TeamMemberDC().Roles))
            {
                _TeamPreLoadingMode.Components.Add(TeamComponents.TeamMember);
            }

            if (_TeamQueryParameters.GetTeamRoleQueryParameters().IsSelected<UserDC>(() => new TeamMemberDC().User))
            {
                _TeamPreLoadingMode.Components.Add(TeamComponents.User);
            }

            // Reads the team-level selector through _FieldSelector, which is the query parameters
            // object itself, so _TeamQueryParameters must already be set.
            if (_FieldSelector.IsSelected<TeamMemberDCList>(() => t.Members))
            {
                _TeamPreLoadingMode.Components.Add(TeamComponents.TeamMember);
            }
        }

        /// <summary>
        /// Reuses the query parameters object as the team-level field selector by casting it, and
        /// caches the cast; it returns null while no query parameters are set.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (this._fieldSelector == null && _TeamQueryParameters != null)
                {
                    this._fieldSelector = (IFieldsSelector)_TeamQueryParameters;
                }
                return _fieldSelector;
            }
        }

        /// <summary>
        /// Lazily creates the UserServices used to convert creators and member users, changing the
        /// user query parameters to list all team components and no drafts before handing them
        /// over.
        /// </summary>
        protected UserServices UserServices
        {
            get
            {
                if (_UserServices == null)
                {
                    var param = _TeamQueryParameters.GetUserQueryParameters();
                    param.TeamMode = TeamListingMode.AllComponents;
                    param.DraftMode = DraftListingMode.NONE;
                    _UserServices = new UserServices(_WebApiContext, param);
                }
                return _UserServices;
            }
        }
        #endregion

        #region Get
        /// <summary>
        /// Loads a non-deleted team or throws TeamIdNotFound, then converts it with member paging
        /// and filtering; a limit of -1 returns all matching members.
        /// </summary>
        public TeamDC Get(int teamId, int members_limit, int members_offset, string members_filter)
        {
            var resultTeam = CheckExists(teamId);
            TeamDC tdc = ConvertToDataContract(resultTeam, members_limit, members_offset, members_filter);
            return tdc;
        }

        /// <summary>
        /// Returns every team the given user belongs to, as the repository selects them for the
        /// listing mode, sorted by upper-cased name so the order ignores case.
        /// </summary>
        public TeamDCList Get(cf_users user, TeamListingMode listingMode)
        {
            var list = new TeamDCList();
            IEnumerable<team> favteams = _WebApiContext.TeamRepository.AllTeamsBelong(user.user_id, 0, listingMode).OrderBy(s => s.name.ToUpper());

            foreach (team t in favteams)
            {
                list.Add(ConvertToDataContract(t));
            }

            return list;
        }

        /// <summary>
        /// Returns one page of teams whose name contains the filter, optionally restricted to ids
        /// given as strings; the response's total-count fields are not filled here.
        /// </summary>
        public TeamDCListResponse Get(int limit, int offset, string sort, string filter, List<String> idList)
        {
            var tlr = new TeamDCListResponse();
            tlr.TeamDCList = new TeamDCList();
            // ToList runs the query once before conversion, so ConvertToDataContract can issue its
            // own queries while the results are enumerated.
            IEnumerable<team> favteams = GetViewListQuery(limit, offset, sort, filter, idList).ToList();
            foreach (team t in favteams)
            {
                tlr.TeamDCList.Add(ConvertToDataContract(t));
            }

            return tlr;
        }

        /// <summary>
        /// The view-rights check passes for any id because HasRightToViewTeamMembers returns true;
        /// the real gate is CheckExists, which rejects missing and soft-deleted teams.
        /// </summary>
        public TeamRoleDCList GetTeamRoles(int teamId)
        {
            if (!HasRightToViewTeamMembers(teamId))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivileges);
            }

            var tmpTeam = this.CheckExists(teamId);
            return ConvertTeamRolesToDC(tmpTeam.team_role);
        }

        /// <summary>
        /// Looks up teams for the given ids in a single repository query; ids with no team are
        /// simply absent from the result, and duplicate ids do not produce duplicate entries.
        /// </summary>
        public TeamDCList GetTeamNames(int[] ids)
        {
            var idList = ids.ToList();
            // FastContains builds an expression that matches teams whose id property is in idList,
            // which the repository can translate into a query.
            Expression<Func<team, bool>> filterExpression = Utility.FastContains<team, int>(
            idList, "id");
            var result = new TeamDCList();
            var teamList = _WebApiContext.TeamRepository.GetTeamsByFilter(filterExpression);
            foreach (var element in teamList)
            {
                result.Add(this.ConvertToDataContract(element));
            }
            return result;
        }

        /// <summary>
        /// Finds a non-deleted role by exact, case-sensitive name, unlike CreateRole and
        /// GetTeamRoleByObject, which compare names without regard to case.
        /// </summary>
        public TeamRoleDC GetTeamRole(int teamId, string Name)
        {
            if (!HasRightToViewTeamMembers(teamId))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivileges);
            }

            team check = this.CheckExists(teamId);
            team_role role = check.team_role.FirstOrDefault(r => r.name == Name && !r.is_deleted);
            if (role == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoTeamRoleIdFound, teamId, Name);
            }

            return this.ConvertTeamRoleToDC(role);
        }
        #endregion

        #region TeamRole

        /// <summary>
        /// Needs ManageRoles; the role is found by id or by name, stripped from every member that
        /// holds it, and then handed to the repository for deletion.
        /// </summary>
        public void DeleteRole(int teamId, object roleObject, QuaraZo.EntityModels.cf_users userUpdating)
        {
            team check = this.CheckTeamAuthority(teamId, TeamAdminRights.ManageRoles);
            team_role role = GetTeamRoleByObject(check, roleObject);

            // Delete roles in members
            var userUpdatingSnapshot = userUpdating.GetLatestSnapshot();
            DateTime d = DateTime.UtcNow;
            // Each affected member gets the same snapshot and timestamp, so all changes from one
            // delete share a single update time.
            foreach (var member in check.team_member.Where(i => i.team_role.Contains(role)))
            {
                member.team_role.Remove(role);
                member.cf_updated_by_usersnapshot = userUpdatingSnapshot;
                member.date_updated = d;
            }

            // Member links are removed before this call so that no member still refers to the role
            // when the repository deletes it.
            _WebApiContext.TeamRepository.DeleteTeamRole(role, userUpdating);
        }

        /// <summary>
        /// Builds a role and adds it to the team in memory, optionally assigning existing active
        /// members; for a team not yet saved (id 0) every authority check returns at once.
        /// </summary>
        private team_role CreateRole(team team, TeamRoleDC teamRoleDC)
        {
            // Both public callers have already checked CreateRoles on the same team, so this
            // repeat check matters only when the private overload is called from AddTeamMember or
            // Update.
            CheckTeamAuthority(team, TeamAdminRights.CreateRoles);

            // Here the "__NA" value counts as a missing name, like an empty or whitespace-only
            // name.
            if (teamRoleDC.Name == "__NA")
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RoleNameDataMissing);
            }
            if (string.IsNullOrWhiteSpace(teamRoleDC.Name))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RoleNameDataMissing);
            }

            cf_users user = _WebApiContext.CurrentLogonUserStub.GetUserObject();
            if (user == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivileges);
            }

            var userSnapshot = _WebApiContext.UserRepository.GetLatestSnapshot(user);
            DateTime d = DateTime.UtcNow;
            // A null description becomes empty, and a longer one is cut, so a 1200-character
            // description is stored as its first 1000 characters.
            var newRole = new team_role()
            {
                description = (teamRoleDC.Description ?? string.Empty).Substring(0, Math.Min((teamRoleDC.Description ?? string.Empty).Length, ROLEDESCRIPTION_MAX)),
                name = this.SanitizeTeamRoleName(teamRoleDC.Name),
                date_updated = d,
                cf_updated_by_usersnapshot = userSnapshot,
            };
            // The duplicate test ignores case and deleted roles and uses the truncated name, so
            // "Review" clashes with an existing non-deleted "review".
            if (team.team_role.FirstOrDefault(i => i.name.ToLower() == newRole.name.ToLower() && !i.is_deleted) != null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RoleNameDuplicateInTeam, teamRoleDC.Name, team.name);
            }
            team.team_role.Add(newRole);

            // Assigning members to the new role needs ManageUserRolesAssignment in addition to
            // CreateRoles, and only when members are actually supplied.
            if (teamRoleDC.Members != null && teamRoleDC.Members.Count > 0)
            {
                CheckTeamAuthority(team, TeamAdminRights.ManageUserRolesAssignment);
                foreach (TeamMemberDC member in teamRoleDC.Members)
                {
                    team_member memberExisting = null;
                    // Members are matched first by user id, when it is non-zero, and then by SID;
                    // only active members (no leave date) qualify, and members that do not match
                    // are skipped silently.
                    if (member.User.ID != 0)
                    {
                        memberExisting = team.team_member.FirstOrDefault(m => m.user_id == member.User.ID && !m.leave_date.HasValue);
                    }
                    if (memberExisting == null && !string.IsNullOrEmpty(member.User.Sid))
                    {
                        memberExisting = team.team_member.FirstOrDefault(m => m.cf_users.sid == member.User.Sid && !m.leave_date.HasValue);
                    }
                    if (memberExisting != null)
                    {
                        newRole.team_member.Add(memberExisting);
                        memberExisting.cf_updated_by_usersnapshot = userSnapshot;
                        memberExisting.date_updated = d;
                    }
                }
            }

            return newRole;
        }

        /// <summary>
        /// Checks CreateRoles, loads the team through the per-instance cache, and returns the role
        /// already added to that team's role collection.
        /// </summary>
        public team_role CreateRole(int teamId, TeamRoleDC teamRoleDC)
        {
            team check = this.CheckTeamAuthority(teamId, TeamAdminRights.CreateRoles);
            return CreateRole(check, teamRoleDC);
        }

        /// <summary>
        /// An int is matched against role ids, and any other object is cast to string and matched
        /// by name ignoring case; deleted roles are not excluded, and no match throws
        /// NoTeamRoleIdFound.
        /// </summary>
        private team_role GetTeamRoleByObject(team team, object roleObject)
        {
            team_role tmpRole = null;

            if (roleObject is int)
            {
                tmpRole = team.team_role.FirstOrDefault(r => r.id == (int)roleObject);
            }
            else
            {
                tmpRole = team.team_role.FirstOrDefault(r => r.name.Equals((string)roleObject, StringComparison.OrdinalIgnoreCase));
            }

            if (tmpRole == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoTeamRoleIdFound, team.id, roleObject);
            }

            return tmpRole;
        }

        /// <summary>
        /// Needs ManageRoles and returns the tracked role after changing its description, name and
        /// member list in memory; the "__NA" value leaves the name or description as it is.
        /// </summary>
        public team_role UpdateRole(int teamId, object roleObject, TeamRoleDC teamRoleDC, cf_users userUpdating)
        {
            team check = this.CheckTeamAuthority(teamId, TeamAdminRights.ManageRoles);
            team_role currentTeamRole = GetTeamRoleByObject(check, roleObject);
            if (currentTeamRole == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserInformationRequired);
            }

            currentTeamRole.cf_updated_by_usersnapshot = _WebApiContext.UserRepository.GetLatestSnapshot(userUpdating);
            currentTeamRole.date_updated = DateTime.UtcNow;

            // Description is truncated to ROLEDESCRIPTION_MAX, but unlike CreateRole a null
            // description is not replaced with an empty string.
            if (teamRoleDC.Description != "__NA")
            {
                currentTeamRole.description = teamRoleDC.Description.Substring(0, Math.Min(teamRoleDC.Description.Length, ROLEDESCRIPTION_MAX));
            }
            // A rename is checked only when the name actually differs, and a blank name at this
            // point throws RoleNameBlankOrOmitted.
            if (teamRoleDC.Name != "__NA" && teamRoleDC.Name != currentTeamRole.name)
            {
                if (string.IsNullOrWhiteSpace(teamRoleDC.Name))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RoleNameBlankOrOmitted);
                }
                var suggestedRoleName = this.SanitizeTeamRoleName(teamRoleDC.Name);
                // The comparison excludes the role being renamed, so changing only the case of its
                // own name passes; other roles count even when deleted.
                if (check.team_role.Any(r => r.name.ToLowerInvariant() == suggestedRoleName.ToLowerInvariant() && r != currentTeamRole))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RoleNameDuplicateInTeam, suggestedRoleName, check.name);
                }
                currentTeamRole.name = suggestedRoleName;
            }
            // A non-null member list replaces the role's active members, and an empty list removes
            // all of them; this needs ManageUserRolesAssignment.
            if (teamRoleDC.Members != null)
            {
                CheckTeamAuthority(teamId, TeamAdminRights.ManageUserRolesAssignment);
                IEnumerable<int> userIdList = teamRoleDC.Members.Select(m => m.User.ID);

                // Delete (if null in teamRoleDC) or Create (if doesn't exist) this Role in Users
                List<team_member> currentMemberList = currentTeamRole.team_member.Where(m => m.leave_date == null).ToList();
                // currentMemberList is a copied list, so removing members from the role's
                // collection below does not change the sequence being enumerated.
                IEnumerable<int> initialMembersIdList = currentMemberList.Select(m => m.user_id);
                IEnumerable<team_member> membersToBeDeletedFromRole = currentMemberList.Where(m => !userIdList.Contains(m.user_id));
                // Example: active role members {1,2} and requested {2,3} remove user 1 and add
                // user 3, but only if user 3 is an active member of the team; requested users
                // outside the team are ignored.
                IEnumerable<team_member> membersToBeAddedToRole = check.team_member.Where(m => !initialMembersIdList.Contains(m.cf_users.user_id) && userIdList.Contains(m.cf_users.user_id) && m.leave_date == null);
                foreach (var member in membersToBeDeletedFromRole)
                {
                    currentTeamRole.team_member.Remove(member);
                    member.cf_updated_by_usersnapshot = userUpdating.GetLatestSnapshot();
                    member.date_updated = DateTime.UtcNow;
                }
                foreach (var memberToBeAdded in membersToBeAddedToRole)
                {
                    currentTeamRole.team_member.Add(memberToBeAdded);
                    memberToBeAdded.cf_updated_by_usersnapshot = userUpdating.GetLatestSnapshot();
                    memberToBeAdded.date_updated = DateTime.UtcNow;
                }
            }

            return currentTeamRole;
        }
        #endregion

        #region TeamMember
        /// <summary>
        /// Needs ManageMembership, then adds the member in memory and returns the new team_member
        /// entity as an object.
        /// </summary>
        public object Create(int teamId, TeamMemberDC teamMemberDC)
        {
            team t = this.CheckTeamAuthority(teamId, TeamAdminRights.ManageMembership);
            return AddTeamMember(t, teamMemberDC);
        }

        /// <summary>
        /// Adds each member of the list to the team (ManageMembership needed) and returns them as data contracts.
        /// </summary>
        public TeamMemberDCList CreateManyMembers(int teamId, TeamMemberDCList teamMemberDCList)
        {
            team t = this.CheckTeamAuthority(teamId, TeamAdminRights.ManageMembership);
            var result = new TeamMemberDCList();
            // Every member is added first, because ToList forces AddTeamMember to run for all of
            // them before any conversion; a failure partway leaves the earlier additions on the
            // team in memory.
            result.AddRange(teamMemberDCList.Select(m => AddTeamMember(t, m)).ToList().Select(ConvertTeamMemberToDC));
            return result;
        }

        /// <summary>
        /// Builds a new team with its members and roles and inserts it through the repository;
        /// participant users and callers with no user record are refused.
        /// </summary>
        public team Create(TeamDC teamDC)
        {
            // The UTC time is stored with Unspecified kind, and the same value stamps creation,
            // update and the join date of every initial member.
            DateTime saveTime = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);

            if (_WebApiContext.UserRepository.IsParticipantUser(_WebApiContext.CurrentLogonUserStub.SID))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivileges);
            }
            cf_users user = _WebApiContext.CurrentLogonUserStub.GetUserObject();
            if (user == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivileges);
            }
            if (string.IsNullOrWhiteSpace(teamDC.Name))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TeamNameMissing);
            }

            var userSnapshot = _WebApiContext.UserRepository.GetLatestSnapshot(user);

            // FindUniqueTeamName may change the requested name, for example "Sales" becomes
            // "Sales(1)" when "Sales" already exists, and missing settings default to
            // TeamSettings.None.
            var t = new team()
            {
                name = FindUniqueTeamName(teamDC.Name),
                settings = teamDC.Settings == null ? TeamSettings.None : (TeamSettings)teamDC.Settings,
                date_created = saveTime,
                description = (teamDC.Description ?? string.Empty).Substring(0, Math.Min((teamDC.Description ?? string.Empty).Length, TEAMDESCRIPTION_MAX)),
                creator_snapshot = userSnapshot,
                is_deleted = false,
                cf_tenants = _WebApiContext.TenantRepository.GetTenant(_WebApiContext.CurrentLogonUserStub.TenantId),
                date_updated = saveTime,
                cf_updated_by_usersnapshot = userSnapshot,
            };

            // This list is passed to AddTeamMember as the set in which role names are looked up,
            // in place of the team's own roles.
            var roles = new List<team_role>();
            if (teamDC.Members != null)
            {
                foreach (TeamMemberDC member in teamDC.Members)
                {
                    AddTeamMember(t, member, saveTime, roles);
                }
            }

            if (teamDC.Roles != null)
            {
                foreach (TeamRoleDC role in teamDC.Roles)
                {
                    CreateRole(t, role);
                }
            }

            // The new team still has id 0 while members and roles are built, so CheckTeamAuthority
            // and CheckMemberAccessRight return early and add no right checks on this path.
            _WebApiContext.TeamRepository.InsertOrUpdate(t);
            return t;
        }

        /// <summary>
        /// Merges the given roles and members into the team: roles are found by name or created,
        /// and each listed member, added if needed, receives every listed role; nothing is removed.
        /// </summary>
        public void Put(int teamId, TeamDC teamDC)
        {
            team check = CheckTeamAuthority(teamId, TeamAdminRights.ManageMembership);
            var curDate = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);

            // roles stays null when no roles are given, which later skips role assignment for
            // every member.
            List<team_role> roles = teamDC.Roles == null ? null : new List<team_role>(teamDC.Roles.Count);
            if (teamDC.Roles != null)
            {
                var initialRoles = check.team_role;

                foreach (TeamRoleDC role in teamDC.Roles)
                {
                    // Matching ignores case and skips deleted roles; role.Name must not be null,
                    // since Equals is called on it.
                    team_role currentRole = initialRoles.FirstOrDefault(r => role.Name.Equals(r.name, StringComparison.OrdinalIgnoreCase) && !r.is_deleted);

                    if (currentRole != null)
                    {
                        roles.Add(currentRole);
                    }
                    else
                    {
                        // CreateRole(int, ...) checks CreateRoles and adds the role to the team
                        // itself; adding it to initialRoles again touches the same collection,
                        // because initialRoles refers to check.team_role.
                        currentRole = this.CreateRole(teamId, role);
                        initialRoles.Add(currentRole);
                        roles.Add(currentRole);
                    }
                }
            }

            if (teamDC.Members != null)
            {
                foreach (TeamMemberDC memberDC in teamDC.Members)
                {
                    if (memberDC.User == null)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserInformationRequired);
                    }
                    // Existing members are matched only by user id among active memberships; a
                    // member with no match is added with the current time as join date.
                    team_member currentMember = check.team_member.FirstOrDefault(m => m.leave_date == null && m.user_id == memberDC.User.ID);
                    if (currentMember == null)
                    {
                        currentMember = AddTeamMember(check, memberDC, curDate);
                    }
                    // ManageUserRolesAssignment is checked once per role per member, and roles the
                    // member already holds are skipped.
                    if (roles != null)
                    {
                        foreach (var role in roles)
                        {
                            CheckTeamAuthority(check, TeamAdminRights.ManageUserRolesAssignment);

                            if (!currentMember.team_role.Contains(role))
                            {
                                this.AddRole(currentMember.team_role, role, _WebApiContext.CurrentLogonUserStub.GetUserObject(), DateTime.UtcNow);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stamps the role itself, not the member, with the user's latest snapshot and the time,
        /// then adds it to the member's role collection.
        /// </summary>
        private void AddRole(ICollection<team_role> roles, team_role newrole, cf_users user, DateTime curDate)
        {
            newrole.cf_updated_by_usersnapshot = user.GetLatestSnapshot();
            newrole.date_updated = curDate;
            roles.Add(newrole);
        }
        #endregion


        /// <summary>
        /// Returns the accounts that can be added to a team as members: the activated users of the tenant whose
        /// name contains the filter, sorted (displayname_asc/_des, name_asc/_des) and paged as UserServices lists them.
        /// </summary>
        public TeamMemberAccountDCListResponse GetAvailableTeamMembers(string filter, string sort, int offset, int limit)
        {
            // The six field-list strings select which parts of each user account UserServices
            // includes in the result.
            var userServices = new UserServices(this._WebApiContext, "all", "all", "none", "all", "none", "all");
            return new TeamMemberAccountDCListResponse { AccountDCList = userServices.GetUserAccountDC(filter, "", "", "", limit, offset, sort) };
        }

        /// <summary>
        /// Returns users who are members of every given team, as the repository reports them,
        /// keeping those whose username or display name contains the filter, ignoring case; filter
        /// must not be null.
        /// </summary>
        public UserDCListResponse GetCommonTeamMember(List<int> teamIds, string filter)
        {
            var commonUserList = _WebApiContext.TeamRepository.GetCommonTeamMembers(teamIds);
            var response = new UserDCListResponse();
            var userServices = new UserServices(this._WebApiContext, "all", "all", "none", "all", "none", "all", "none", "resumeId,workerInstanceId", "hide");
            response.UserDCList = new UserDCList();
            // Both the filter and the compared names are lower-cased, so "ANN" matches the
            // username "joanna".
            string caseInsensitiveFilter = filter.ToLower();
            foreach (var commonUser in commonUserList.Where(i => i.username.ToLower().Contains(caseInsensitiveFilter) || (i.displayname != null && i.displayname.ToLower().Contains(caseInsensitiveFilter))))
            {
                response.UserDCList.Add(userServices.ConvertToDataContract(commonUser, ""));
            }
            return response;
        }

        /// <summary>
        /// Applies a full update: each part given in teamDC (name, description, settings, members,
        /// roles) is applied, and members and roles not listed are removed.
        /// </summary>
        public void Update(int teamId, TeamDC teamDC, cf_users userUpdating)
        {
            // Settings need EditIndividualSettings and name or description need Administrator; if
            // neither is given the required right is None, which still fails for a caller with no
            // membership and no team-administrator role.
            TeamAdminRights rightNeeded = TeamAdminRights.None;
            if (teamDC.Settings.HasValue)
            {
                rightNeeded |= TeamAdminRights.EditIndividualSettings;
            }
            if (teamDC.Name != null || teamDC.Description != null)
            {
                rightNeeded |= TeamAdminRights.Administrator;
            }
            team check = CheckTeamAuthority(teamId, rightNeeded);

            bool changedata = false;
            // A new name is truncated to TEAMNAME_MAX and must not be used by another team; unlike
            // Create, no numeric suffix is tried.
            if (teamDC.Name != "__NA" && teamDC.Name != null)
            {
                if (string.IsNullOrWhiteSpace(teamDC.Name))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TeamNameMissing);
                }
                if (check.name != teamDC.Name)
                {
                    string newTeamName = teamDC.Name.Substring(0, Math.Min(teamDC.Name.Length, TEAMNAME_MAX));

                    // The check runs on the truncated name, so two long names that share their
                    // first 50 characters are treated as equal.
                    if (_WebApiContext.TeamRepository.IsTeamNameUsed(newTeamName))
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NewTeamNameIsUsed, newTeamName);
                    }

                    check.name = newTeamName;
                    changedata = true;
                }
            } // Remember we have to update the team.

            if (teamDC.Description != "__NA" && teamDC.Description != null)
            {
                check.description = teamDC.Description.Substring(0, Math.Min(teamDC.Description.Length, TEAMDESCRIPTION_MAX));
                changedata = true;
            }

            if (teamDC.Settings.HasValue)
            {
                check.settings = (TeamSettings)teamDC.Settings.Value;
                changedata = true;
            }

            // Listed members are matched by SID against active memberships; matches are updated,
            // unmatched entries are added, and active members left unmatched are deleted.
            if (teamDC.Members != null)
            {
                // Get all current team member that is not deleted. 
                List<team_member> memberList = check.team_member.Where(i => i.leave_date == null).
                    ToList();

                foreach (TeamMemberDC memberDC in teamDC.Members)
                {
                    // Each match is removed from memberList below, so after the loop the list
                    // holds exactly the active members that teamDC no longer names.
                    team_member updateMember = memberList.FirstOrDefault(m => m.cf_users.sid == memberDC.User.Sid);

                    if (updateMember != null)
                    {
                        UpdateMember(check.id, updateMember.user_id, memberDC);
                        memberList.Remove(updateMember);
                    }
                    else
                    {
                        AddTeamMember(check, memberDC, DateTime.Now);
                    }
                }

                // DeleteMember runs its own checks, including ManageTeamMembershipAdministrator
                // for members that hold that right.
                foreach (var toDelete in memberList)
                {
                    DeleteMember(check.id, toDelete.user_id);
                }

                changedata = true;
            }

            // Modify Roles
            if (teamDC.Roles != null)
            {
                // Delete existing roles
                foreach (team_role toDelete in check.team_role.Where(r => !teamDC.Roles.Any(s => s.Id == r.id)).ToList())
                {
                    DeleteRole(check.id, toDelete.id, userUpdating);
                }

                // Create or update Role
                foreach (var role in teamDC.Roles)
                {
                    // Listed roles with an id are updated and roles without one are created;
                    // before that, every team role whose id is missing from the list has been
                    // deleted, deleted roles included.
                    if (role.Id != null)
                    {
                        UpdateRole(check.id, role.Id, role, userUpdating);
                    }
                    else
                    {
                        CreateRole(check, role);
                    }
                }
                changedata = true;
            }

            // The team's own update stamp is set only when some part was applied, and it is set
            // through the snapshot id rather than the navigation property.
            if (changedata)
            {
                check.updated_by_snapshotid = _WebApiContext.UserRepository.GetLatestSnapshot(userUpdating).id;
                check.date_updated = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Needs ManageMembership and an active membership for userId; given roles replace the
        /// member's roles, and member or admin rights change under their own extra checks.
        /// </summary>
        public void UpdateMember(int teamId, int userId, TeamMemberDC memberDC)
        {
            team check = CheckTeamAuthority(teamId, TeamAdminRights.ManageMembership);
            team_member currentMember = GetActiveTeamMember(check, userId);
            bool changedata = false;
            if (memberDC.Roles != null)
            {
                CheckTeamAuthority(teamId, TeamAdminRights.ManageUserRolesAssignment);

                // rolesToBeDeleted starts as every team role, and each requested role found is
                // taken out of it. Example: with team roles A, B and C and requested "b" and "D",
                // B stays, D is created and added, and A and C are removed from the member.
                List<team_role> rolesToBeDeleted = check.team_role.ToList();
                List<team_role> initialTeamRoles = check.team_role.ToList();
                foreach (TeamRoleDC role in memberDC.Roles)
                {
                    team_role tmpRole = initialTeamRoles.FirstOrDefault(r => r.name.ToLower() == role.Name.ToLower() && !r.is_deleted);
                    if (tmpRole == null)
                    {
                        tmpRole = this.CreateRole(teamId, role);
                        check.team_role.Add(tmpRole);
                    }
                    else
                    {
                        rolesToBeDeleted.Remove(tmpRole);
                    }
                    currentMember.team_role.Add(tmpRole);
                    changedata = true;
                }

                foreach (team_role rolesToDelete in rolesToBeDeleted)
                {
                    currentMember.team_role.Remove(rolesToDelete);
                    changedata = true;
                }
            }

            // Granting the Manager member right also needs ManageTeamMembers.
            if (memberDC.MemberRights != null)
            {
                TeamMemberRights newMemberRights = (TeamMemberRights)memberDC.MemberRights;
                if (newMemberRights.HasFlag(TeamMemberRights.Manager))
                {
                    CheckTeamAuthority(check, TeamAdminRights.ManageTeamMembers);
                }
                currentMember.member_rights = newMemberRights;
                changedata = true;
            }
            if (memberDC.AdminRights != null)
            {
                TeamAdminRights newAdminRights = (TeamAdminRights)memberDC.AdminRights;
                // Nothing is checked or stamped when the admin rights are unchanged.
                if (newAdminRights != currentMember.admin_rights)
                {
                    // Check if we are granting Lead role or Manager role to this Team membership.
                    if (newAdminRights.HasFlag(TeamAdminRights.Administrator) || newAdminRights.HasFlag(TeamAdminRights.ManageTeamMembershipAdministrator))
                    {
                        // We are therefore checking if the caller have the right to manage Team Lead and Managers.
                        CheckTeamAuthority(check, TeamAdminRights.ManageTeamMembershipAdministrator);
                    }

                    // Participant users may only hold zero admin rights; any other value throws
                    // ParticipantHaveRestrictedRolePermission.
                    if (_WebApiContext.UserRepository.IsParticipantUser(currentMember.cf_users.sid))
                    {
                        if (memberDC.AdminRights != 0)
                        {
                            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ParticipantHaveRestrictedRolePermission);
                        }
                    }
                    // Check if the current Team membership have Lead or Manager rights
                    if (currentMember.admin_rights.HasFlag(TeamAdminRights.ManageTeamMembershipAdministrator) || currentMember.admin_rights.HasFlag(TeamAdminRights.Administrator))
                    {
                        // We are therefore checking whether currentnly logon user have the permission to manage Team Lead and Managers.
                        CheckTeamAuthority(check, TeamAdminRights.ManageTeamMembershipAdministrator);
                    }
                    else if (currentMember.member_rights.HasFlag(TeamMemberRights.Manager))
                    {
                        // We are therefore checking whether currentnly logon user have the permission to manage Team Members.
                        CheckTeamAuthority(check, TeamAdminRights.ManageTeamMembers);
                    }
                    currentMember.admin_rights = newAdminRights;
                    changedata = true;
                }
            }

            // The stamp uses the current logon user's latest snapshot, read from the logon stub
            // rather than passed in.
            if (changedata)
            {
                currentMember.cf_updated_by_usersnapshot = _WebApiContext.CurrentLogonUserStub.GetUserObject().GetLatestSnapshot();
                currentMember.date_updated = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Updates the team's membership that memberDC.Id names (team_member id).
        /// </summary>
        public void UpdateMember(int teamId, TeamMemberDC memberDC)
        {
            // Resolves the team_member id to a user id among active memberships; when none matches
            // it passes user id 0 to the overload above.
            team_member member = CheckTeamAuthority(teamId, TeamAdminRights.ManageMembership).team_member.FirstOrDefault(m => m.id == memberDC.Id && m.leave_date == null);
            UpdateMember(teamId, member == null ? 0 : member.user_id, memberDC);
        }

        /// <summary>
        /// Needs ManageMembership, and also ManageTeamMembershipAdministrator when the member being
        /// removed holds that right; the repository performs the removal.
        /// </summary>
        public void DeleteMember(int teamToDelete, int userId)
        {
            team check = CheckTeamAuthority(teamToDelete, TeamAdminRights.ManageMembership);
            team_member deleteMember = GetActiveTeamMember(check, userId);
            if (deleteMember.admin_rights.HasFlag(TeamAdminRights.ManageTeamMembershipAdministrator))
            {
                CheckTeamAuthority(check, TeamAdminRights.ManageTeamMembershipAdministrator);
            }
            _WebApiContext.TeamRepository.DeleteTeamMember(deleteMember, _WebApiContext.CurrentLogonUserStub.GetUserObject());
        }

        /// <summary>
        /// Only callers with the Administrator right on the team, or the team-administrator role,
        /// can delete it.
        /// </summary>
        public void DeleteTeam(int teamId, cf_users deleter)
        {
            _WebApiContext.TeamRepository.DeleteTeam(CheckTeamAuthority(teamId, TeamAdminRights.Administrator), deleter);
        }


        #region helper
        /// <summary>
        /// Adds a team member to the team.
        /// </summary>
        /// <param name="t">team</param>
        /// <param name="teamMemberDC">team member data contract</param>
        /// <returns>Creates a new team member.</returns>
        private team_member AddTeamMember(team t, TeamMemberDC teamMemberDC, DateTime? time = null, ICollection<team_role> roles = null)
        {
            // A missing time becomes the current UTC time with Unspecified kind, matching Create
            // and Put.
            if (time == null)
            {
                time = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            }

            // Without a given list, role names are looked up in the team's own roles.
            if (roles == null)
            {
                roles = t.team_role;
            }

            // Set user
            cf_users user;
            // The SID takes precedence when present and not "__NA"; otherwise the user id is used,
            // and either lookup throws a logged error when no user is found.
            if (!string.IsNullOrEmpty(teamMemberDC.User.Sid) && teamMemberDC.User.Sid != "__NA")
            {
                user = this._WebApiContext.UserRepository.GetUserBySID(teamMemberDC.User.Sid);
                if (user == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.UserNotFoundWithSid, teamMemberDC.User.Sid);
                }
            }
            else
            {
                user = this._WebApiContext.UserRepository.Find(teamMemberDC.User.ID);
                if (user == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidUserId, teamMemberDC.User.ID);
                }
            }

            // Missing rights default to None, and CheckMemberAccessRight then requires the caller
            // to hold a right that depends on the highest admin right being granted.
            var member_rights = teamMemberDC.MemberRights == null ? TeamMemberRights.None : (TeamMemberRights)teamMemberDC.MemberRights;
            var admin_rights = teamMemberDC.AdminRights == null ? TeamAdminRights.None : (TeamAdminRights)teamMemberDC.AdminRights;

            this.CheckMemberAccessRight(t, member_rights, admin_rights);

            var m = new team_member()
            {
                member_rights = member_rights,
                admin_rights = admin_rights,
                join_date = time.Value,
                cf_users = user,
                date_updated = time.Value,
                cf_updated_by_usersnapshot = _WebApiContext.CurrentLogonUserStub.GetUserObject().GetLatestSnapshot(),
            };

            // Set roles
            if (teamMemberDC.Roles != null)
            {
                // Role names are matched ignoring case, and unknown names are created through
                // CreateRole, which applies its own checks and duplicate test.
                foreach (var roleParam in teamMemberDC.Roles)
                {
                    team_role currentRole = roles.FirstOrDefault(r => r.name.ToLowerInvariant() == roleParam.Name.ToLowerInvariant());
                    if (currentRole == null)
                    {
                        currentRole = this.CreateRole(t, roleParam);
                    }
                    m.team_role.Add(currentRole);
                }
            }

            // The member is only added to the team in memory; saving is left to the caller's unit
            // of work.
            t.team_member.Add(m);


            return m;
        }
        /// <summary>
        /// Copies each selected field from the entity, with the member list paged and filtered by
        /// the extra arguments; a limit of -1 means no paging.
        /// </summary>
        public virtual TeamDC ConvertToDataContract(team team, int members_limit = -1, int members_offset = 0, string members_filter = "")
        {
            // A cached result is returned as is, so a second call for the same team ignores its
            // paging and filter arguments.
            if (_teamCache.Keys.Contains(team.id))
            {
                return _teamCache[team.id];
            }

            // An empty SID is used when no context or logon user exists, which makes the
            // task-count queries below match nothing for that user.
            var curSid = _WebApiContext != null && _WebApiContext.CurrentLogonUserStub != null ? _WebApiContext.CurrentLogonUserStub.SID : "";

            TeamDC t = new TeamDC();

            if (_FieldSelector.IsSelected<int?>(() => t.Id))
            {
                t.Id = team.id;
            }
            if (_FieldSelector.IsSelected<int?>(() => t.TenantId))
            {
                t.TenantId = team.tenant_id;
            }
            if (_FieldSelector.IsSelected<string>(() => t.Name))
            {
                // Deleted teams get their name wrapped in the deleted-name format from resources.
                t.Name = team.is_deleted ? string.Format(Resources.STR_DELETED_STEP_NAME_FORMAT, team.name) : team.name;
            }
            if (_FieldSelector.IsSelected<string>(() => t.Description))
            {
                t.Description = team.description;
            }
            if (_FieldSelector.IsSelected<long?>(() => t.Settings))
            {
                t.Settings = (long)team.settings;
            }
            if (_FieldSelector.IsSelected<DateTime?>(() => t.DateCreated))
            {
                t.DateCreated = team.date_created;
            }
            if (_FieldSelector.IsSelected<UserDC>(() => t.CreatedBy))
            {
                t.CreatedBy = UserServices.ConvertToDataContract(team.creator_snapshot, null);
            }
            // Because HasRightToViewTeamMembers returns true, rightToViewMembers is always true
            // and every member passes the filter in ConvertTeamMembersToDC.
            if (_FieldSelector.IsSelected<TeamMemberDCList>(() => t.Members))
            {
                bool rightToViewMembers = HasRightToViewTeamMembers(team.id);
                t.Members = ConvertTeamMembersToDC(team, rightToViewMembers, members_limit, members_offset, members_filter);
            }
            // The total count uses the same filter as the member list but ignores paging, so a
            // client can page through it.
            if (_FieldSelector.IsSelected<int?>(() => t.MembersTotalCount))
            {
                var teamMembers = GetTeamMembersQuery(team, members_filter);
                t.MembersTotalCount = teamMembers.Count();
            }
            if (_FieldSelector.IsSelected<TeamRoleDCList>(() => t.Roles))
            {
                t.Roles = GetTeamRoles(team.id);
            }
            // The caller's own rights come from their active membership found by SID, and stay 0
            // when they are not a member.
            if (_FieldSelector.IsSelected<long?>(() => t.YourMemberRights))
            {

                t.YourMemberRights = 0;

                var yourTeamMember = team.team_member.Where(a => a.cf_users.sid == _WebApiContext.CurrentLogonUserStub.SID && a.leave_date == null)
                    .FirstOrDefault();
                if (yourTeamMember != null)
                {
                    t.YourMemberRights = (long)yourTeamMember.member_rights;

                }
            }

            if (_FieldSelector.IsSelected<long?>(() => t.YourAdminRights))
            {
                t.YourAdminRights = 0;

                var yourTeamMember = team.team_member.Where(a => a.cf_users.sid == _WebApiContext.CurrentLogonUserStub.SID && a.leave_date == null)
                    .FirstOrDefault();
                if (yourTeamMember != null)
                {
                    t.YourAdminRights = (long)yourTeamMember.admin_rights;
                }

                // For participants any admin rights are hidden and, if the member rights field is
                // also selected, it is reduced to at most ViewAllContributions; yourTeamMember is
                // non-null here because admin rights were non-zero.
                if (LfFormsRoles.Current.IsParticipant(_WebApiContext.AppContext))
                {
                    if(t.YourAdminRights != 0)
                    {
                        t.YourAdminRights = 0;
                        if (_FieldSelector.IsSelected<long?>(() => t.YourMemberRights))
                        {
                            if ((yourTeamMember.member_rights & TeamMemberRights.ViewAllContributions) == TeamMemberRights.ViewAllContributions)
                            {
                                t.YourMemberRights = (long)TeamMemberRights.ViewAllContributions;
                            }
                            else
                            {
                                t.YourMemberRights = 0;
                            }
                        }
                    }
                }
            }

            // Counts in-progress work items on this team whose task owner snapshot has the
            // caller's SID.
            if (_FieldSelector.IsSelected<int?>(() => t.MyTaskOwnedCount))
            {
                var count = this._WorkerResumeQueryObject.DoQueryForCounts(wtr => wtr.team_id == team.id && wtr.task_owner_snapshot != null && wtr.task_owner_snapshot.sid == curSid && (BusinessProcessStatusConstants)wtr.status == BusinessProcessStatusConstants.InProgress, this._WebApiContext.AppContext);
                t.MyTaskOwnedCount = count;

            }
            // Counts in-progress work items with no owner that have a snapshot-bearing approver
            // entry for this team, and where the caller is an active member of the team holding
            // the ClaimTasksForSelfAssignment right.
            if (_FieldSelector.IsSelected<int?>(() => t.MyTaskAvailableCount))
            {
                var Count = this._WorkerResumeQueryObject.DoQueryForCounts(wtr =>
                    (wtr.owner_snapshot_id == null && (int)wtr.status == (int)BusinessProcessStatusConstants.InProgress) &&
                    (wtr.cf_bp_instance_approvers.Any(iapp => iapp.cf_user_snapshot != null && iapp.team != null && iapp.team.id == team.id) &&
                        (wtr.cf_bp_instance_approvers.Any(iapp => iapp.team != null && iapp.team.id == team.id &&
                            iapp.team.team_member.Any(m => m.cf_users.sid == curSid && m.leave_date == null && (m.member_rights & TeamMemberRights.ClaimTasksForSelfAssignment) == TeamMemberRights.ClaimTasksForSelfAssignment)))),
                    this._WebApiContext.AppContext);

                t.MyTaskAvailableCount = Count;
            }

            // Add throws if the key already exists, which cannot happen here because a cached id
            // returns at the top.
            _teamCache.Add(team.id, t);
            return t;
        }

        /// <summary>
        ///Converts the team member to data contract
        /// </summary>
        private TeamMemberDCList ConvertTeamMembersToDC(team team, bool rightToViewMembers, int members_limit = -1, int members_offset = 0, string members_filter = "")
        {
            // Members hidden by rightToViewMembers are dropped after paging, so a page can hold
            // fewer entries than members_limit.
            var list = new TeamMemberDCList();
            IEnumerable<team_member> members = GetTeamMembersQuery(team, members_filter);

            // Example: limit 10 and offset 20 return the 21st to 30th matching members.
            if (members_limit != -1)
            {
                members = members.Skip(members_offset).Take(members_limit);
            }

            foreach (team_member tm in members)
            {
                if (rightToViewMembers || tm.admin_rights != 0)
                {
                    list.Add(ConvertTeamMemberToDC(tm));
                }
            }

            return list;
        }

        /// <summary>
        /// Uses is_deleted rather than leave_date to pick members, and a non-empty filter matches
        /// username or display name, ignoring case; members_filter must not be null.
        /// </summary>
        private IEnumerable<team_member> GetTeamMembersQuery(team team, string members_filter = "")
        {
            members_filter = members_filter.ToLower();

            if (members_filter.Length > 0)
            {
                return team.team_member.Where(i => i.is_deleted == false &&
                             (i.cf_users.username.ToLower().Contains(members_filter) || (i.cf_users.displayname != null && i.cf_users.displayname.ToLower().Contains(members_filter))));
            }

            return team.team_member.Where(i => i.is_deleted == false);
        }

        /// <summary>
        /// Converts the team member to data contract.
        /// </summary>
        /// <param name="mem">team_member.</param>
        /// <returns>Return team member data contract.</returns>
        public TeamMemberDC ConvertTeamMemberToDC(team_member mem)
        {
            TeamMemberDC tdc = new TeamMemberDC();
            ITeamMemberQueryParameters tmqp = this._TeamQueryParameters.GetTeamMemberQueryParameters();
            if (tmqp.IsSelected<int>(() => tdc.Id))
            {
                tdc.Id = mem.id;
            }
            if (tmqp.IsSelected<int?>(() => tdc.TeamId))
            {
                tdc.TeamId = mem.team_id;
            }
            if (tmqp.IsSelected<DateTime>(() => tdc.JoinDate))
            {
                tdc.JoinDate = mem.join_date;
            }
            if (tmqp.IsSelected<DateTime?>(() => tdc.LeaveDate))
            {
                tdc.LeaveDate = mem.leave_date;
            }
            if (tmqp.IsSelected<long?>(() => tdc.MemberRights))
            {
                tdc.MemberRights = (long)mem.member_rights;

            }
            if (tmqp.IsSelected<long?>(() => tdc.AdminRights))
            {
                tdc.AdminRights = (long)mem.admin_rights;

                // A participant user's admin rights are reported as 0, and their member rights are
                // cut down to ViewAllContributions or 0 as in ConvertToDataContract.
                if (mem.cf_users.IsParticipantUser())
                {
                    if (tdc.AdminRights != 0)
                    {
                        tdc.AdminRights = 0;
                        if (tmqp.IsSelected<long?>(() => tdc.MemberRights))
                        {
                            if ((mem.member_rights & TeamMemberRights.ViewAllContributions) == TeamMemberRights.ViewAllContributions)
                            {
                                tdc.MemberRights = (long)TeamMemberRights.ViewAllContributions;
                            }
                            else
                            {
                                tdc.MemberRights = 0;
                            }
                        }
                    }
                }
            }

            if (tmqp.IsSelected<TeamRoleDCList>(() => tdc.Roles))
            {
                tdc.Roles = ConvertTeamRolesToDC(mem.team_role);
            }

            if (tmqp.IsSelected<UserDC>(() => tdc.User))
            {
                tdc.User = this.UserServices.ConvertToDataContract(mem.cf_users, null);
            }

            return tdc;
        }

        /// <summary>
        /// Deleted roles are left out, and the rest are sorted by Name with the culture-sensitive
        /// string comparison.
        /// </summary>
        private TeamRoleDCList ConvertTeamRolesToDC(ICollection<team_role> roles)
        {
            TeamRoleDCList list = new TeamRoleDCList();

            foreach (team_role r in roles.Where(i => !i.is_deleted))
            {
                list.Add(this.ConvertTeamRoleToDC(r));
            }
            list.Sort((TeamRoleDC x, TeamRoleDC y) => { return x.Name.CompareTo(y.Name); });

            return list;
        }

        /// <summary>
        /// Copies the selected role fields; member names are filled only when MemberNames is
        /// requested specifically rather than through a general selection.
        /// </summary>
        public TeamRoleDC ConvertTeamRoleToDC(team_role role)
        {
            var memberFilter = this._TeamQueryParameters.GetTeamRoleQueryParameters();
            IFieldsSelector rqp = memberFilter;
            TeamRoleDC roleDC = new TeamRoleDC();
            if (rqp.IsSelected<int?>(() => roleDC.Id))
            {
                roleDC.Id = role.id;
            }
            if (rqp.IsSelected<string>(() => roleDC.Description))
            {
                roleDC.Description = role.description;
            }
            if (rqp.IsSelected<string>(() => roleDC.Name))
            {
                roleDC.Name = role.name;
            }
            if (rqp.IsSelected<int?>(() => roleDC.TeamId))
            {
                roleDC.TeamId = role.team_id;
            }
            if (rqp.IsSpecificSelected<List<TeamMemberNameDC>>(() => roleDC.MemberNames))
            {
                IEnumerable<int> userIds = role.team_member.Where(i => i.is_deleted == false).Select(m => m.user_id);

                // The users of non-deleted memberships are loaded in one query with their
                // snapshots included, so GetDisplayName can read them without more queries.
                var modelUsers = _WebApiContext.AppContext.GetPersistenceContext().cf_users.Include("cf_user_snapshot").Where(u => userIds.Contains(u.user_id)).ToList();
                roleDC.MemberNames = modelUsers.Select(u => new TeamMemberNameDC()
                {
                    FullName = u.username,
                    DisplayName = u.GetDisplayName(),
                    UserType = u.UserType,
                    IsActivated = u.IsActivated,
                    ID = u.user_id
                }).OrderBy(m => m.DisplayName).ToList();
            }
            return roleDC;
        }
        /// <summary>
        /// Combines a name-contains filter with an optional id filter and runs a paged, sorted view
        /// query that eager-loads the components chosen in PreloadComponents.
        /// </summary>
        private IEnumerable<team> GetViewListQuery(int recordQueriedCount, int recordSkippedCount, string sortby, string filter, List<String> idList)
        {
            dynamic sortingMode = this.GetSortingMode(sortby);
            

            Expression<Func<team, bool>> filterExpression = (t => t.name.Contains(filter));
            if (idList.Count > 0)
            {
                // Ids arrive as strings, so each team id is turned into a string for the
                // comparison.
                filterExpression = Utility.And(filterExpression, t => idList.Contains(t.id.ToString()));
            }
            
            return this._TeamQueryObject.DoViewQuery(filterExpression, sortingMode.SortKey, sortingMode.SortDirection, recordQueriedCount, recordSkippedCount, this._TeamPreLoadingMode, this._WebApiContext.AppContext);
        }

        private IQuerySortParameter GetSortingMode(string sortingStr)
        {
            // Any value other than "name_asc", including null, gives descending order by name.
            if (sortingStr == "name_des" || sortingStr != "name_asc")
            {
                return new QuerySortParameter<team, string>
                {
                    SortKey = t => t.name,
                    SortDirection = SortDirection.DESC
                };
            }
            else
            {
                return new QuerySortParameter<team, string>
                {
                    SortKey = t => t.name,
                    SortDirection = SortDirection.ASC
                };
            }
        }

        /// <summary>
        /// Only truncates to ROLENAME_MAX; the text is not otherwise changed, and a null name would
        /// fail on the Substring call.
        /// </summary>
        protected string SanitizeTeamRoleName(string suggestedRoleName)
        {
            var s = suggestedRoleName;
            return s.Substring(0, Math.Min(TeamServices.ROLENAME_MAX, s.Length));
        }

        /// <summary>
        /// Tries the hint, then the hint with "(1)", "(2)" and so on up to "(99)", cutting the hint
        /// so that name and suffix fit in TEAMNAME_MAX; example: a 50-character hint with suffix
        /// "(12)" keeps its first 46 characters.
        /// </summary>
        private string FindUniqueTeamName(string hint)
        {
            var teamName = "";
            var isNameUsed = false;
            var counter = 0;
            do
            {
                var suffix = "";
                if (counter > 0)
                {
                    suffix = String.Format("({0})", counter);
                }
                teamName = hint.Substring(0, Math.Min(hint.Length, TeamServices.TEAMNAME_MAX - suffix.Length)) + suffix;
                isNameUsed = _WebApiContext.TeamRepository.GetFirstTeamByName(teamName) != null;
                counter++;
            } while (counter < 100 && isNameUsed != false);
            // After 100 names in use it throws the RoleNameDataMissing error code.
            if (isNameUsed)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RoleNameDataMissing);
            }
            return teamName;
        }

        /// <summary>
        /// Finds the membership with no leave date, or throws TeamMemberNotFound with the team and
        /// user ids.
        /// </summary>
        private team_member GetActiveTeamMember(team team, int userId)
        {
            team_member member = team.team_member.FirstOrDefault(m => m.user_id == userId && m.leave_date == null);
            if (member == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TeamMemberNotFound, team.id, userId);
            }
            return member;
        }

        /// <summary>
        /// Loads the team once per instance, keeping it in cachedTeam, and checks the right against
        /// it; team id 0 returns null with no check.
        /// </summary>
        protected team CheckTeamAuthority(int TeamId, TeamAdminRights rightRequired)
        {
            if (TeamId == 0)
            {
                return null;
            }
            if (_WebApiContext.CurrentLogonUserStub == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }
            // Reusing the cached entity means later checks within the same request see changes
            // made in memory by earlier steps.
            var team = cachedTeam.FirstOrDefault(t => t.id == TeamId);
            if (team == null)
            {
                team = CheckExists(TeamId);
                cachedTeam.Add(team);
            }
            CheckTeamAuthority(team, rightRequired);
            return team;
        }

        /// <summary>
        /// Participants are always refused, holders of the team-administrator role always pass, and
        /// other callers need every bit of rightRequired in their admin rights.
        /// </summary>
        protected void CheckTeamAuthority(team team, TeamAdminRights rightRequired)
        {
            // A team with id 0 is one still being built in memory, such as in Create, and needs no
            // check.
            if (team.id == 0)
            {
                // No TeamTeamID 
                return;
            }


            if (LfFormsRoles.Current.IsParticipant(_WebApiContext.AppContext))
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ParticipantHaveRestrictedRolePermission);
            }
            else if (!LfFormsRolesServices.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.TeamAdministrator, -1, TenantScope.ParticipantTenant))
            {
                // The rights are read only once per instance, from the first team checked; a
                // caller with no active membership there leaves them unset and is refused.
                if (!cachedRights.HasValue)
                {
                    var member = team.team_member.FirstOrDefault(t => t.cf_users.sid == _WebApiContext.CurrentLogonUserStub.SID && !t.leave_date.HasValue);
                    if (member != null)
                    {
                        cachedRights = member.admin_rights;
                    }
                }

                // Example: rights ManageRoles plus ManageMembership pass a ManageRoles check but
                // fail ManageRoles plus CreateRoles, because the masked value must equal the whole
                // requirement.
                if (!cachedRights.HasValue || (cachedRights.Value & rightRequired) != rightRequired)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivileges);
                }
            }
        }

        /// <summary>
        /// Chooses the right the caller needs from the highest admin right being granted; member
        /// rights are passed in but do not affect the choice.
        /// </summary>
        protected void CheckMemberAccessRight(team t, TeamMemberRights newMemberRights, TeamAdminRights newAdminRights)
        {
            if (t.id == 0)
            {
                // No TeamTeamID 
                return;
            }

            if (newAdminRights.HasFlag(TeamAdminRights.ManageTeamMembershipAdministrator))
            {
                CheckTeamAuthority(t, TeamAdminRights.ManageTeamMembershipAdministrator);
            }
            else if (newAdminRights.HasFlag(TeamAdminRights.ManageTeamMembers))
            {
                CheckTeamAuthority(t, TeamAdminRights.ManageTeamMembers);
            }
            else
            {
                CheckTeamAuthority(t, TeamAdminRights.ManageMembership);
            }
        }


        /// <summary>
        /// Returns true for any id, so every caller of this method treats member viewing as
        /// allowed.
        /// </summary>
        protected bool HasRightToViewTeamMembers(int? id = null)
        {
            return true;
        }

        /// <summary>
        /// Soft-deleted teams count as missing, so every path through this method throws
        /// TeamIdNotFound for them.
        /// </summary>
        protected team CheckExists(int TeamId)
        {
            team team = _WebApiContext.TeamRepository.Find(TeamId);
            if (team == null || team.is_deleted)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TeamIdNotFound, TeamId);
            }
            return team;
        }
        #endregion
    }
}
