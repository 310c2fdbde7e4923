/*
 * Exposes team endpoints for creating, reading, updating and deleting teams, their members and
 * their roles. Each action builds a TeamServices over the shared _WebApiContext, sometimes
 * limiting which team, member, role and user fields come back, performs the work and then commits
 * the application context. Many changes come in pairs: a DELETE or PATCH action that calls a
 * private helper directly with no auditing, and a POST action that wraps the same helper. The POST
 * form takes an audit snapshot before the change, records a failure audit when LFFormsException
 * carries InvalidTeam or AccessDenied, and passes the snapshot to an after-change audit once the
 * commit succeeds.
 */
using E_Forms.Classes;
using Forms.Auditing.Model;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class TeamController : MainController
    {
        protected override void Initialize(HttpControllerContext controllerContext)
        {
            base.Initialize(controllerContext);
        }

        /// <summary>
        /// The comma-separated field lists and the member paging and filter values go to
        /// TeamServices unchanged; the members_limit default of -1 matches the limit the create
        /// action passes when converting a new team.
        /// </summary>
        [ActionName("DefaultWebApiAction")]
        public TeamDC Get(int id,
            string team_fields = "id,tenantId,name,description,dateCreated,createdBy,members,admins,roles,yourMemberRights,yourAdminRights",
            string member_fields = "all",
            string role_fields = "all",
            string user_fields = "id,fullName,displayName,sid,avatar,isActivated",
            int members_limit = -1,
            int members_offset = 0,
            string members_filter = "")
        {
            TeamServices TS = new TeamServices(_WebApiContext, team_fields, member_fields, role_fields, user_fields);

            return TS.Get(id, members_limit, members_offset, members_filter);
        }

        [ActionName("DefaultWebApiAction")]
        public TeamDCListResponse Get(
            string team_fields = "id,tenantId,name,description,dateCreated,createdBy,members,admins,roles,yourMemberRights,yourAdminRights",
            string member_fields = "all",
            string role_fields = "all",
            string user_fields = "id,fullName,displayName,sid,avatar,isActivated",
            int limit = -1,
            int offset = 0,
            string sort = "name_asc",
            string filter = "",
            string idFilter = "")

        {
            // A null or empty idFilter gives an empty list instead of one empty item. For example,
            // "3,7" gives ["3","7"] and "3,,7" gives ["3","","7"]; items stay strings and are not
            // parsed here.
            List<string> idFilterItems = string.IsNullOrEmpty(idFilter) ? new List<string>() : idFilter.Split(',').ToList();

            TeamServices TS = new TeamServices(_WebApiContext, team_fields, member_fields, role_fields, user_fields);

            return TS.Get(limit, offset, sort, filter, idFilterItems);
        }

        [ActionName("DefaultWebApiAction")]
        public TeamDC Post([FromBody] TeamDC teamDC)
        {
            // Only id and name are requested for the team, and "none" for members, roles and
            // users.
            TeamServices TS = new TeamServices(_WebApiContext, "id,name", "none", "none", "none");
            team teamEntity;
            try
            {
                teamEntity = TS.Create(teamDC);
            }
            catch (LFFormsException e)
            {
                var errorCode = e.GetErrorCode();
                // Create failures are audited only for AccessDenied, unlike the other actions,
                // which also audit InvalidTeam. The team's settings value is cast to int and then
                // to AuditTaskVisibility for the event.
                if (errorCode == FormsErrorCode.AccessDenied)
                {
                    AuditTeamHelper.AuditTeamCreateFail(teamDC.Id, teamDC.Name, teamDC.Description, (AuditTaskVisibility)(int)teamDC.Settings.Value, errorCode);
                }

                throw;
            }

            // The commit comes before the entity is converted and before the after-create audit,
            // which looks the team up by teamDCFinal.Id.
            _WebApiContext.AppContext.Commit();

            // Converts the new entity with -1 and 0 as the trailing arguments.
            var teamDCFinal = TS.ConvertToDataContract(teamEntity, -1, 0);

            AuditTeamHelper.ExecuteAuditAfterTeamCreate(_WebApiContext.AppContext, _WebApiContext.TeamRepository, teamDCFinal.Id);

            return teamDCFinal;
        }

        [HttpDelete]
        [ActionName("DefaultWebApiAction")]
        public void Delete(int id)
        {
            // The DELETE form skips every audit step done by PostDeleteTeam.
            _PostDelete(id);
        }

        [HttpPost]
        [ActionName("PostDeleteTeam")]
        public void PostDeleteTeam(int id)
        {
            // The snapshot is taken before _PostDelete runs, so the audit data describes the team
            // as it was before deletion.
            AuditTeamModel auditTeamModel = AuditTeamHelper.ExecuteAuditBeforePostDeleteTeam(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id);

            try
            {
                _PostDelete(id);
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode errorCode = ex.GetErrorCode();
                // Only InvalidTeam and AccessDenied are audited as failures; other errors
                // propagate without an audit record.
                if (FormsErrorCode.InvalidTeam == errorCode || errorCode == FormsErrorCode.AccessDenied)
                {
                    AuditTeamHelper.AuditTeamDeleteFail(auditTeamModel, errorCode);
                }

                throw;
            }

            // Reached only when the delete and its commit completed without throwing.
            AuditTeamHelper.ExecuteAuditAfterPostDeleteTeam(auditTeamModel);
        }

        private void _PostDelete(int id)
        {
            TeamServices TS = new TeamServices(_WebApiContext);
            // The delete receives the current logged-on user's object along with the team id.
            TS.DeleteTeam(id, _WebApiContext.CurrentLogonUserStub.GetUserObject());
            _WebApiContext.AppContext.Commit();
        }

        [ActionName("DefaultWebApiAction")]
        [HttpPatch]
        public void Patch(int id, [FromBody] TeamDC teamDC)
        {
            // Unaudited PATCH form of PostUpdate.
            _PostUpdate(id, teamDC);
        }

        [ActionName("PostUpdate")]
        [HttpPost]
        public void PostUpdate(int id, [FromBody] TeamDC teamDC)
        {
            AuditTeamModel auditTeamModel = AuditTeamHelper.ExecuteAuditBeforePostUpdate(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id);
            try
            {
                _PostUpdate(id, teamDC);
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode errorCode = ex.GetErrorCode();
                if (FormsErrorCode.InvalidTeam == errorCode || errorCode == FormsErrorCode.AccessDenied)
                {
                    AuditTeamHelper.AuditTeamOptionsChangeFail(auditTeamModel, errorCode);
                }

                throw;
            }

            // The after-update audit receives both the snapshot taken before the change and the
            // submitted teamDC.
            AuditTeamHelper.ExecuteAuditAfterPostUpdate(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, auditTeamModel, teamDC);
        }

        [ActionName("DefaultWebApiAction")]
        [HttpPost]
        public void Post(int id, [FromBody] TeamDC teamDC)
        {
            // Despite the team-shaped body, this action calls TS.Put and is audited as adding team
            // members.
            var beforeAuditModelInfo = AuditTeamHelper.ExecuteAuditBeforeAddTeamMember(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id);
            try
            {
                TeamServices TS = new TeamServices(_WebApiContext);
                TS.Put(id, teamDC);
                // The commit sits inside the try block, so an LFFormsException raised while
                // committing is also audited as a failure.
                _WebApiContext.AppContext.Commit();
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode errorCode = ex.GetErrorCode();
                if (FormsErrorCode.InvalidTeam == errorCode || errorCode == FormsErrorCode.AccessDenied)
                {
                    // The failure audit receives the members as submitted, since the change did
                    // not complete.
                    AuditTeamHelper.AuditTeamMemberAddFail(_WebApiContext.TeamRepository, id, teamDC.Members, errorCode);
                }
                throw;
            }

            // Uses the snapshot taken before Put to build the after-change audit.
            AuditTeamHelper.ExecuteAuditAfterAddTeamMember(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, teamDC, beforeAuditModelInfo);
        }

        private void _PostUpdate(int id, [FromBody] TeamDC teamDC)
        {
            TeamServices TS = new TeamServices(_WebApiContext);
            TS.Update(id, teamDC, _WebApiContext.CurrentLogonUserStub.GetUserObject());
            _WebApiContext.AppContext.Commit();
        }

        //--------------
        // Team members
        //--------------

        [ActionName("Member")]
        [HttpGet]

        public TeamMemberAccountDCListResponse MembersList(
                    string filter = "",
                    string sort = "displayname_asc",
                    int limit = -1,
                    int offset = 0)
        {
            var teamServices = new TeamServices(_WebApiContext);
            return teamServices.GetAvailableTeamMembers(filter, sort, offset, limit);
        }

        [ActionName("MemberCreateMany")]
        [HttpPost]
        public TeamMemberDCList MemberCreateMany(int id, [FromBody] TeamMemberDCList teamMemberDCList)
        {
            // Team fields are left empty and user fields omit avatar. This action records no
            // audit.
            TeamServices TS = new TeamServices(_WebApiContext, "", "all", "all", "id,fullName,displayName,sid,isActivated");

            TeamMemberDCList finalTeamMemberDCList = TS.CreateManyMembers(id, teamMemberDCList);

            _WebApiContext.AppContext.Commit();

            return finalTeamMemberDCList;
        }

        /// <summary>
        /// Delete a team member
        /// </summary>
        /// <param name="id">team id</param>
        /// <param name="id2">team member id</param>
        [ActionName("Member")]
        [HttpDelete]
        public void MemberDelete(int id, int id2)
        {
            // Unaudited DELETE form of MemberPostDelete; id is the team and id2 the member.
            _PostMemberDelete(id, id2);
        }

        [ActionName("MemberPostDelete")]
        [HttpPost]
        public void MemberPostDelete(int id, int id2)
        {
            // Snapshot of the member is taken before removal so both the failure and success
            // audits can describe it.
            AuditTeamMemberModel auditTeamMemberModel = AuditTeamHelper.ExecuteAuditBeforePostMemberDelete(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, id2);
            try
            {
                _PostMemberDelete(id, id2);
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode errorCode = ex.GetErrorCode();
                if (FormsErrorCode.InvalidTeam == errorCode || errorCode == FormsErrorCode.AccessDenied)
                {
                    AuditTeamHelper.AuditTeamMemberRemoveFail(_WebApiContext.TeamRepository, id, auditTeamMemberModel, errorCode);
                }

                throw;
            }

            AuditTeamHelper.ExecuteAuditAfterPostMemberDelete(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, auditTeamMemberModel);
        }

        private void _PostMemberDelete(int id, int id2)
        {
            TeamServices TS = new TeamServices(_WebApiContext);
            TS.DeleteMember(id, id2);
            _WebApiContext.AppContext.Commit();
        }

        /// <summary>
        /// Update a team member's roles
        /// </summary>
        /// <param name="id">team id</param>
        [ActionName("Member")]
        [HttpPatch]
        public void MemberPatch(int id, [FromBody] TeamMemberDC teamMemberDC)
        {
            // Unaudited PATCH form of MemberPost.
            _MemberPost(id, teamMemberDC);
        }

        [ActionName("Member")]
        [HttpPost]
        public void MemberPost(int id, [FromBody] TeamMemberDC teamMemberDC)
        {
            // Item1 is the member snapshot and Item2 a list of strings captured before the change.
            // Later reads use ?. so a null tuple passes nulls to both audits.
            Tuple<AuditTeamMemberModel, List<string>> beforeAuditModelInfo = AuditTeamHelper.AuditBeforeMemberPost(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, teamMemberDC);
            try
            {
                _MemberPost(id, teamMemberDC);
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode errorCode = ex.GetErrorCode();
                if (FormsErrorCode.InvalidTeam == errorCode || errorCode == FormsErrorCode.AccessDenied)
                {
                    AuditTeamHelper.AuditTeamMemberRolesModifyFail(_WebApiContext.TeamRepository, id, beforeAuditModelInfo?.Item1, errorCode);
                }

                throw;
            }

            // Both pre-change values and the submitted teamMemberDC go to the after-change audit.
            AuditTeamHelper.AuditAfterMemberPost(_WebApiContext.AppContext, _WebApiContext.TeamRepository, beforeAuditModelInfo?.Item1, beforeAuditModelInfo?.Item2, id, teamMemberDC);
        }

        private void _MemberPost(int id, [FromBody] TeamMemberDC teamMemberDC)
        {
            TeamServices TS = new TeamServices(_WebApiContext);
            TS.UpdateMember(id, teamMemberDC);
            _WebApiContext.AppContext.Commit();
        }

        /// <summary>
        /// Also reachable at the explicit route "webapi/v{version}/team/CommonMembers/" in addition
        /// to the action name.
        /// </summary>
        [ActionName("CommonMembers")]
        [HttpGet]
        [Route("webapi/v{version}/team/CommonMembers/")]
        public UserDCListResponse CommonMembers(
            string ids,
            string filter = "")
        {
            TeamServices TS = new TeamServices(_WebApiContext, "", "all", "all", "id,fullName,displayName,sid,isActivated");

            List<int> teamIds = new List<int>();
            // Tokens that fail Int32.TryParse are dropped without error. For example, "4,x,9"
            // gives [4,9], and an empty string gives an empty list because its one empty token
            // does not parse.
            foreach (string teamIdString in ids.Split(','))
            {
                int teamId;
                if (Int32.TryParse(teamIdString, out teamId))
                {
                    teamIds.Add(teamId);
                }
            }

            return TS.GetCommonTeamMember(teamIds, filter);
        }

        //--------------
        // Team roles
        //--------------

        [ActionName("Role")]
        [HttpGet]
        public object RoleGet(int id, string role_fields = "all")
        {
            // Only role_fields is supplied; the team, member and user field lists are null, since
            // only roles are returned.
            TeamServices TS = new TeamServices(_WebApiContext, null, null, role_fields, null);

            object result = TS.GetTeamRoles(id);

            return result;
        }

        [ActionName("Role")]
        [HttpGet]
        public object RoleGet(int id, string name, string role_fields = "all")
        {
            TeamServices TS = new TeamServices(_WebApiContext, null, null, role_fields, null);

            return TS.GetTeamRole(id, name);
        }

        [ActionName("Role")]
        [HttpPost]
        public object RoleCreate(int id, [FromBody] TeamRoleDC teamRoleDC)
        {
            // Captures the team members before the role exists, for use in the after-create audit.
            var teamMemberModelsBeforeRoleCreate = AuditTeamHelper.GetAudtTeamMembersBeforeRoleCreate(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, teamRoleDC);
            TeamServices TS = new TeamServices(_WebApiContext, "", "", "all", "");

            team_role roleEntity;
            try
            {
                roleEntity = TS.CreateRole(id, teamRoleDC);
                // Committing inside the try block means a failure while saving the new role is
                // audited as well.
                _WebApiContext.AppContext.Commit();
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode errorCode = ex.GetErrorCode();
                if (FormsErrorCode.InvalidTeam == errorCode || errorCode == FormsErrorCode.AccessDenied)
                {
                    AuditTeamHelper.AuditTeamRoleAddFail(_WebApiContext.TeamRepository, id, teamRoleDC.Name, teamRoleDC.Description, errorCode);
                }

                throw;
            }

            // Conversion and the after-create audit happen only after the commit succeeded.
            TeamRoleDC result = TS.ConvertTeamRoleToDC(roleEntity);
            AuditTeamHelper.ExecuteAuditAfterRoleCreate(_WebApiContext.AppContext, _WebApiContext.TeamRepository, roleEntity, teamMemberModelsBeforeRoleCreate);
            return result;
        }

        [ActionName("Role")]
        [HttpDelete]
        public void RoleDelete(int id, int id2)
        {
            // Unaudited DELETE form of RolePostDelete; id is the team and id2 the role.
            _RolePostDelete(id, id2);
        }

        [ActionName("RolePostDelete")]
        [HttpPost]
        public void RolePostDelete(int id, int id2)
        {
            // Item1 is the role snapshot and Item2 the member snapshots; ?. turns a null tuple
            // into null for both.
            Tuple<AuditTeamRoleModel, List<AuditTeamMemberModel>> audtModels = AuditTeamHelper.ExecuteAuditBeforeRolePostDelete(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, id2);
            AuditTeamRoleModel auditTeamRoleModel = audtModels?.Item1;
            List<AuditTeamMemberModel> auditTeamMemberModels = audtModels?.Item2;

            try
            {
                _RolePostDelete(id, id2);
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode errorCode = ex.GetErrorCode();
                if (FormsErrorCode.InvalidTeam == errorCode || errorCode == FormsErrorCode.AccessDenied)
                {
                    AuditTeamHelper.AuditTeamRoleDeleteFail(_WebApiContext.TeamRepository, id, auditTeamRoleModel, errorCode);
                }

                throw;
            }

            // Both snapshots go to the after-delete audit along with the team and role ids.
            AuditTeamHelper.ExecuteAuditAfterRolePostDelete(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, id2, auditTeamRoleModel, auditTeamMemberModels);
        }

        private void _RolePostDelete(int id, int id2)
        {
            TeamServices TS = new TeamServices(_WebApiContext);

            TS.DeleteRole(id, id2, _WebApiContext.CurrentLogonUserStub.GetUserObject());
            _WebApiContext.AppContext.Commit();
        }

        [ActionName("Role")]
        [HttpPatch]
        public void RolePatch(int id, int id2, [FromBody] TeamRoleDC teamRoleDC)
        {
            _RolePost(id, id2, teamRoleDC);
        }

        [ActionName("RolePost")]
        [HttpPost]
        public void RolePost(int id, int id2, [FromBody] TeamRoleDC teamRoleDC)
        {
            // Snapshot is taken before the role changes; it is read only after a successful
            // update.
            var beforeAuditModelInfo = AuditTeamHelper.ExecuteAuditBeforeRolePost(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, id2, teamRoleDC);
            try
            {
                _RolePost(id, id2, teamRoleDC);
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode errorCode = ex.GetErrorCode();
                if (FormsErrorCode.InvalidTeam == errorCode || errorCode == FormsErrorCode.AccessDenied)
                {
                    // The failure audit for a role change receives just the team id and error
                    // code, not the snapshot.
                    AuditTeamHelper.AuditTeamRoleChangeFail(_WebApiContext.TeamRepository, id, errorCode);
                }

                throw;
            }

            var auditTeamRoleModel = beforeAuditModelInfo?.Item1;
            var auditTeamMemberModels = beforeAuditModelInfo?.Item2;
            AuditTeamHelper.ExecuteAuditAfterRolePost(_WebApiContext.AppContext, _WebApiContext.TeamRepository, id, id2, auditTeamRoleModel, auditTeamMemberModels);
        }

        private void _RolePost(int id, int id2, TeamRoleDC teamRoleDC)
        {
            TeamServices TS = new TeamServices(_WebApiContext);

            // The update passes the current user's object along with team id, role id and the new
            // role data.
            TS.UpdateRole(id, id2, teamRoleDC, _WebApiContext.CurrentLogonUserStub.GetUserObject());

            _WebApiContext.AppContext.Commit();
        }

        [ActionName("Role")]
        [HttpDelete]
        public void RoleDelete(int id, string Name)
        {
            // Deletes a role by name rather than id; neither this nor the POST form below records
            // an audit.
            _RolePostDelete(id, Name);
        }

        [ActionName("RolePostDeleteBasedOnIDandName")]
        [HttpPost]
        public void RolePostDelete(int id, string Name)
        {
            _RolePostDelete(id, Name);
        }

        private void _RolePostDelete(int id, string Name)
        {
            TeamServices TS = new TeamServices(_WebApiContext);

            // Name-based overload of DeleteRole, committed in the same way as the id-based one.
            TS.DeleteRole(id, Name, _WebApiContext.CurrentLogonUserStub.GetUserObject());
            _WebApiContext.AppContext.Commit();
        }

        [ActionName("Role")]
        [HttpPatch]
        public void RolePatch(int id, string Name, [FromBody] TeamRoleDC teamRoleDC)
        {
            // Updates a role found by name; this and its POST form record no audit.
            _RolePostPatch(id, Name, teamRoleDC);
        }

        [ActionName("RolePostPatchBasedOnIDNameandTeamRoleDC")]
        [HttpPost]
        public void RolePostPatch(int id, string Name, [FromBody] TeamRoleDC teamRoleDC)
        {
            _RolePostPatch(id, Name, teamRoleDC);
        }

        private void _RolePostPatch(int id, string Name, TeamRoleDC teamRoleDC)
        {
            TeamServices TS = new TeamServices(_WebApiContext);

            TS.UpdateRole(id, Name, teamRoleDC, _WebApiContext.CurrentLogonUserStub.GetUserObject());

            _WebApiContext.AppContext.Commit();
        }
    }
}
