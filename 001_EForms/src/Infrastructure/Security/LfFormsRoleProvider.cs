/*
 * Maps users to roles in the forms database and works out the combined role set of the signed-in
 * user for an ASP.NET RoleProvider. Assignments go through InternalAddUserInRole, which either
 * adds a user-in-role row for a business process or, for business process id -1, sets the role on
 * the user's tenant 0 mapping. GetRolesForCurrentUser reads the identity of the current HTTP
 * request and merges with bitwise OR the user's direct system roles and per-process roles. It then
 * adds the roles granted to groups the user belongs to. Most standard RoleProvider members throw
 * NotSupportedException.
 */
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;

namespace E_Forms.Infrastructure.Security
{
    public class LfFormsRoleProvider : RoleProvider
    {
        /// <summary>
        /// Created on the first read of _UserRepo and kept for later calls on this provider
        /// instance, so the repository is built only when a SID lookup is needed.
        /// </summary>
        private IUserRepository _userRepo = null;
        protected IUserRepository _UserRepo
        {
            get
            {
                if (this._userRepo == null)
                {
                    this._userRepo = new Forms.Persistence.EntityFramework.Repositories.UserRepository(FormsAppContext.Current);
                }
                return this._userRepo;
            }
        }
 
        /// <summary>
        /// Compares the lowered_role_name column with the given string as it is, and returns 0 when
        /// no role matches, since FirstOrDefault on an int sequence yields its default.
        /// </summary>
        public int GetRoleIdByName(string roleName)
        {
            IFormsEntities db = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
            return db.cf_roles.Where(r => r.lowered_role_name == roleName).Select(r => r.role_id).FirstOrDefault();
        }

        /// <summary>
        /// Resolves the SID to a user id through the repository, stages the assignment, and then
        /// passes the SID with "0" appended to SetDirty; no SaveChanges call is made in these
        /// overloads.
        /// </summary>
        public void AddUserToRole(string userSid, int roleId, int businessProcessId)
        {
            int userId = this._UserRepo.GetUserIdBySid(userSid);
            this.InternalAddUserInRole(userId, roleId, businessProcessId);
            LfFormsRoles.Current.SetDirty(userSid + Convert.ToString(0));
        }

        /// <summary>
        /// Works like the id overload, but the role id comes from GetRoleIdByName, so a name with
        /// no match passes role id 0 on unchanged.
        /// </summary>
        public void AddUserToRole(string userSid, string roleName, int businessProcessId)
        {
            int userId = this._UserRepo.GetUserIdBySid(userSid);
            int roleId = GetRoleIdByName(roleName);
            this.InternalAddUserInRole(userId, roleId, businessProcessId);
            LfFormsRoles.Current.SetDirty(userSid + Convert.ToString(0));
        }
        /// <summary>
        /// A business process id of -1 marks a non-process role, which is stored on the user's
        /// tenant 0 mapping; any other id becomes a user-in-role row for that process. Changes are
        /// only staged on the context here, and AddUsersToRoles commits them with SaveChanges.
        /// </summary>
        private void InternalAddUserInRole(int userId, int roleId, int businessProcessId)
        {
            IFormsEntities db = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
            if (businessProcessId != -1)
            {
                // Looks for an existing row with the same role, user and process, so a repeated
                // call adds no duplicate.
                cf_users_in_role urentry = db.cf_users_in_role.Where(ur => ur.role_id == roleId && ur.user_id == userId && ur.bizprocess_applied == businessProcessId).FirstOrDefault();
                if (urentry == null)
                {
                    cf_users_in_role ur = new cf_users_in_role();
                    ur.user_id = userId;
                    ur.role_id = roleId;
                    ur.bizprocess_applied = businessProcessId;
                    db.cf_users_in_role.Add(ur);
                }
            }
            else
            {
                // For non-businessprocess-role
                cf_tenant_user_mapping tmRow = db.cf_tenant_user_mapping.Where(tm => tm.user_id == userId && tm.tenant_id == 0)
                    .FirstOrDefault();
                // When the user has no mapping row for tenant 0, nothing is changed for a
                // non-process role.
                if (tmRow != null)
                {
                    // Reassigns only when the mapped role is missing or differs; if roleId matches
                    // no role, the mapping's role becomes null.
                    if (tmRow.cf_roles == null || tmRow.cf_roles.role_id != roleId)
                    {
                        cf_roles role = db.cf_roles.Where(rl => rl.role_id == roleId).FirstOrDefault();
                        tmRow.cf_roles = role;
                    }
                }
            }
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            IFormsEntities db = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
            {
                // Users with id -1 are left out, and full_name is filled with the username, so the
                // dictionary below is keyed by username.
                var users = db.cf_users
                    .Where(u => u.user_id != -1 && usernames.Contains(u.username))
                    .Select(u => new cf_v_user()
                    {
                        user_id = u.user_id,
                        full_name = u.username
                    });
                // ToDictionary throws ArgumentException if two rows share a username; requested
                // names with no matching user have no entry and are skipped.
                var userDics = users.ToDictionary(kvp => kvp.full_name, kvp => kvp);

                // for saving time, using dictionary
                // key is role name, value is business process ids
                Dictionary<string, List<int>> roleWithBusinessProcessIdDic = new Dictionary<string, List<int>>();
                for (int i = 0; i < roleNames.Length; i++)
                {
                    // For example, "editor|12" splits into role "editor" and process 12.
                    string[] splitName = roleNames[i].Split(new char[] { '|' });

                    // Only a name with exactly one '|' is read as a role plus a process id, and
                    // int.Parse throws FormatException if the part after '|' is not a number.
                    // Names with no '|' or with more than one fall back to the whole string with
                    // id -1.
                    if (splitName != null && splitName.Length == 2)
                    {
                        AddRoleBusinessProcess(roleWithBusinessProcessIdDic, splitName[0], int.Parse(splitName[1]));
                    }
                    else
                    {
                        AddRoleBusinessProcess(roleWithBusinessProcessIdDic, roleNames[i], -1);
                    }
                }

                // get all role and put them into dictionary
                var roles = db.cf_roles
                        .Where(r => roleWithBusinessProcessIdDic.Keys.Contains(r.lowered_role_name))
                        .Select(r => new cf_v_role()
                        {
                            role_id = r.role_id,
                            lowered_role_name = r.lowered_role_name
                        });
                // Requested roles missing from cf_roles are absent from roleDics, so the loops
                // below skip them.
                var roleDics = roles.ToDictionary(d => d.lowered_role_name, d => d);

                // Every matched user gets every matched role, once for each process id collected
                // for that role; for example, roleNames {"editor|3","editor|5","viewer"} gives
                // editor on processes 3 and 5, plus viewer through the tenant 0 mapping.
                foreach (var userName in userDics.Keys)
                {
                    foreach (var roleName in roleDics.Keys)
                    {
                        // get the role Id
                        int roleId = roleDics[roleName].role_id;

                        // get user Id
                        int userId = userDics[userName].user_id;

                        // with the business process Id
                        foreach (int businessProcessId in roleWithBusinessProcessIdDic[roleName])
                        {
                            InternalAddUserInRole(userId, roleId, businessProcessId);
                        }
                    }
                }
                // All staged rows and mapping changes are committed in one SaveChanges call after
                // the loops.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Groups process ids by role name, creating the list the first time a name is seen and
        /// ignoring repeated ids, so "a|1","a|1","a|2" yields a → [1, 2].
        /// </summary>
        private static void AddRoleBusinessProcess(Dictionary<string, List<int>> dic, string roleName, int businessProcessId)
        {
            List<int> ids;
            if (!dic.TryGetValue(roleName, out ids))
            {
                ids = new List<int>();
                dic.Add(roleName, ids);
            }
            if (!ids.Contains(businessProcessId))
            {
                ids.Add(businessProcessId);
            }
        }

        /// <summary>
        /// Roles for current user
        /// </summary>
        /// <returns></returns>
        public FormsRoleObject GetRolesForCurrentUser()
        {
            // The SID and tenant id select the database rows, Name is passed to the group SID
            // lookup, and the authentication code picks the session whose group membership is
            // read.
            ObnevioIdentity identity = HttpContext.Current.User.Identity as ObnevioIdentity;
            var sid = identity.SID;
            var name = identity.Name;
            var tenantId = identity.TenantId;
            var authCode = identity.AuthenticationCode;
            FormsRoleObject roleObj = new FormsRoleObject();

            // Get all roles for this individual
            List<FormsRoleEntry> sysRe = this.GetSysRolesForUser(sid, tenantId);

            FormsRoleRecursiveFlags roleRecursive = new FormsRoleRecursiveFlags();

            foreach (var re in sysRe)
            {
                // Direct system roles from all tenant mappings are merged: IsParticipant becomes
                // true if any entry has it, and the SystemRole flags are combined with OR.
                roleObj.IsParticipant = roleObj.IsParticipant || re.IsParticipant;
                roleObj.SystemRole = roleObj.SystemRole | re.SystemRole;
                roleRecursive.SystemRoleStop = true;
            }
            // If we find that this person has system role SystemAdmin
            // we will directly return, since this person can do everything
            if (roleObj.DoesHasRole(FormsSystemRole.SystemAdmin))
            {
                return roleObj;
            }
            {
                // Process roles are merged per process id with bitwise OR; for example, two
                // entries on process 7 with roles A and B leave A | B under key 7.
                List<FormsRoleEntry> bpRes = this.GetBPRolesForUser(sid, tenantId);
                foreach (var bpRe in bpRes)
                {
                    if (roleObj.BusinessProcessRoles.ContainsKey(bpRe.BusinessProcessId))
                    {
                        roleObj.BusinessProcessRoles[bpRe.BusinessProcessId] = roleObj.BusinessProcessRoles[bpRe.BusinessProcessId] | bpRe.BPRole;
                    }
                    else
                    {
                        roleObj.BusinessProcessRoles.Add(bpRe.BusinessProcessId, bpRe.BPRole);
                    }
                    roleRecursive.BusinessProcessRoleStop[bpRe.BusinessProcessId] = true;
                }

                // Get group roles
                {
                    // Group membership comes from the session stored under the identity's
                    // authentication code, and the using block disposes the context on every
                    // return path below.
                    using (var context = FormsSessionManager.Sessions[authCode].GetGroupMembership())
                    {
                        if (context == null)
                        {
                            // Without a group membership context, only the direct roles are
                            // returned.
                            return roleObj;
                        }
                        {
                            List<FormsRoleEntry> re = new List<FormsRoleEntry>();

                            // Group system-role mappings are fetched only when the user has no
                            // direct system role.
                            if (roleObj.SystemRole == FormsSystemRole.NoSystemRole)
                            {
                                re.AddRange(this.GetSysRolesForUserGroup(tenantId));
                            }

                            re.AddRange(this.GetBPRolesForUserGroup(tenantId));
                            // If no group holds any role in this tenant, the group SID lookup is
                            // skipped.
                            if (re.Count == 0)
                            {
                                return roleObj;
                            }

                            // Calculate roles from each group
                            NewCalculateRoles(context, re, roleObj, name);
                        }
                        return roleObj;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the user's group SIDs once and keeps only the entries whose Name is one of them;
        /// group entries carry the group SID as Name, so entries for groups the user is not in are
        /// dropped here.
        /// </summary>
        private static void NewCalculateRoles(IGroupMembershipContext context, List<FormsRoleEntry> groupRoles,
            FormsRoleObject roleObj, string name)
        {
            var allGroupSids = context.GetAllGroupSids(name);
            // A null or empty SID set leaves roleObj as it was.
            if (allGroupSids == null || allGroupSids.Count == 0)
            {
                return;
            }
            var q = groupRoles.Where(g => allGroupSids.Contains(g.Name));
            foreach (var bpRe in q)
            {
                _CalculateRoles(bpRe, roleObj);
            }
        }

        /// <summary>
        /// Merges one group entry into roleObj: its system flags are ORed in unless it has none,
        /// and its process role is ORed into the existing value for that process id or stored as
        /// the first value.
        /// </summary>
        private static void _CalculateRoles(FormsRoleEntry bpRe, FormsRoleObject roleObj)
        {
            if (bpRe.SystemRole != FormsSystemRole.NoSystemRole)
            {
                roleObj.SystemRole = roleObj.SystemRole | bpRe.SystemRole;
            }

            // Calculate business process roles
            if (roleObj.BusinessProcessRoles.ContainsKey(bpRe.BusinessProcessId))
            {
                roleObj.BusinessProcessRoles[bpRe.BusinessProcessId] = roleObj.BusinessProcessRoles[bpRe.BusinessProcessId] | bpRe.BPRole;
            }
            else
            {
                roleObj.BusinessProcessRoles[bpRe.BusinessProcessId] = bpRe.BPRole;
            }
        }

        /// <summary>
        /// The standard string-based role queries and role management members are not implemented
        /// and throw NotSupportedException; roles are read through GetRolesForCurrentUser.
        /// </summary>
        public override string[] GetRolesForUser(string userSid)
        {
            throw new NotSupportedException();
        }

        public override string ApplicationName
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void CreateRole(string roleName)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            throw new NotSupportedException();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotSupportedException();
        }

        public override string[] GetAllRoles()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns one entry for each of the user's user-in-role rows whose process belongs to the
        /// given tenant, named by username; rows without a role are skipped.
        /// </summary>
        private List<FormsRoleEntry> GetBPRolesForUser(string userSid, int tenantId)
        {
            IFormsEntities db = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
            List<FormsRoleEntry> roleEntries = new List<FormsRoleEntry>();
            var userRoles = db.cf_users_in_role
                .Where(ur => ur.cf_users.sid == userSid)
                .Where(ur => db.cf_business_processes.Any(b => b.bp_id == ur.bizprocess_applied && b.tenant_id == tenantId));
            foreach (var userRole in userRoles)
            {
                if (userRole.cf_roles != null)
                {
                    roleEntries.Add(new FormsRoleEntry(userRole.cf_users.username, userRole.bizprocess_applied, userRole.cf_roles.lowered_role_name, userRole.cf_roles.role_type));
                }
            }
            return roleEntries;
        }

        /// <summary>
        /// Returns the process roles of all activated groups (is_activated not 0) whose process is
        /// in the tenant, not just the current user's groups; NewCalculateRoles later filters them
        /// by group SID.
        /// </summary>
        private List<FormsRoleEntry> GetBPRolesForUserGroup(int tenantId)
        {
            IFormsEntities db = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
            List<FormsRoleEntry> roleEntries = new List<FormsRoleEntry>();
            var groupRoles = db.cf_usergroups_in_role
                .Where(ur => ur.cf_usergroups.is_activated != 0)
                .Where(ur => db.cf_business_processes.Any(b => b.bp_id == ur.bizprocess_applied && b.tenant_id == tenantId));
            foreach (var groupRole in groupRoles)
            {
                if (groupRole.cf_roles != null)
                {
                    roleEntries.Add(new FormsRoleEntry(groupRole.cf_usergroups.sid, groupRole.bizprocess_applied.Value, groupRole.cf_roles.lowered_role_name, groupRole.cf_roles.role_type));
                }
            }
            return roleEntries;
        }

        /// <summary>
        /// Returns the system-role mappings of every activated group in the tenant that has a role;
        /// these entries use the constructor without a process id.
        /// </summary>
        private List<FormsRoleEntry> GetSysRolesForUserGroup(int tenantId)
        {
            IFormsEntities db = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
            List<FormsRoleEntry> roleEntries = new List<FormsRoleEntry>();
            var groupMappings = db.cf_tenant_group_mapping
                .Where(m => m.tenant_id == tenantId)
                .Where(m => m.cf_roles != null)
                .Where(m => m.cf_usergroups.is_activated != 0);
            foreach (var groupMapping in groupMappings)
            {
                if (groupMapping.cf_roles != null)
                {
                    roleEntries.Add(new FormsRoleEntry(groupMapping.cf_usergroups.sid, groupMapping.cf_roles.lowered_role_name, groupMapping.cf_roles.role_type));
                }
            }
            return roleEntries;
        }

        /// <summary>
        /// Returns one entry, named by username, for each of the user's mappings in this tenant
        /// that carries a role.
        /// </summary>
        private List<FormsRoleEntry> GetSysRolesForUser(string userSid, int tenantId)
        {
            IFormsEntities db = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
            List<FormsRoleEntry> roleEntries = new List<FormsRoleEntry>();
            var userMappings = db.cf_tenant_user_mapping
                .Where(m => m.tenant_id == tenantId && m.cf_users.sid == userSid);
            foreach (var userMapping in userMappings)
            {
                if (userMapping.cf_roles != null)
                {
                    roleEntries.Add(new FormsRoleEntry(userMapping.cf_users.username, userMapping.cf_roles.lowered_role_name, userMapping.cf_roles.role_type));
                }
            }
            return roleEntries;
        }

        public override string[] GetUsersInRole(string roleName)
        {
            throw new NotSupportedException();
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            return true;
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            throw new NotSupportedException();
        }

        public override bool RoleExists(string roleName)
        {
            throw new NotSupportedException();
        }
   }
}
