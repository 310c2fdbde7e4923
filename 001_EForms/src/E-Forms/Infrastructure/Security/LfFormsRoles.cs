/*
 * Answers authorization questions for the current HTTP user and manages role assignments. GetRoles
 * builds a FormsRoleObject through the LfFormsRoleProvider and caches it in a process-wide
 * concurrent dictionary, keyed by the user's SID followed by the tenant id. SetDirty evicts
 * entries so the next GetRoles call rebuilds them. The role checks first require an authenticated
 * RolePrincipal, then pass the tenant scope filter in WithInScope, then query the cached role
 * object. Assignment changes are passed to the provider or made on the entity context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Data.SqlClient;
using System.Data;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.Api.DataContract;
using FormsResource.Properties;
using System.Collections.Concurrent;

namespace E_Forms.Infrastructure.Security
{
    public class LfFormsRoles
    {
        /// <summary>
        /// Shared by all requests. Entries are only rebuilt after SetDirty removes them.
        /// </summary>
        private static ConcurrentDictionary<string, FormsRoleObject> Role_Repository { get; set; }

        public static ConcurrentDictionary<string, FormsRoleObject> RoleRepository
        {
            get
            {
                if (Role_Repository == null)
                {
                    Role_Repository = new ConcurrentDictionary<string, FormsRoleObject>();
                }
                return Role_Repository;
            }
        }

        /// <summary>
        /// mark view authorization as dirty and cause the authorization to be regenerated
        /// </summary>
        public void SetDirty(string userId = null)
        {
            //regenerate all users' view authorizations
            if (userId == null)
            {
                RoleRepository.Clear();
            }
            else  //update single connected user's authorization 
            {
                if (RoleRepository.ContainsKey(userId))
                {
                    FormsRoleObject oldRole;
                    RoleRepository.TryRemove(userId, out oldRole);
                }
            }
        }

        /// <summary>
        /// Check whether current user owns the authorization object
        /// </summary>
        /// <param name="authorizationObject"></param> 
        /// <returns></returns>
        public bool DoesUserOwnAuthorizationObj(string authorizationObject, int bpId)
        {
            return false;
        }

        /// <summary>
        /// True when any role named in roleListFiltered links to the given authorization object id;
        /// an empty list returns false without opening a database context.
        /// </summary>
        private bool DoesRoleContainAuthorizationObj(string authorizationObjects, List<string> roleListFiltered)
        {
            if (roleListFiltered.Count == 0)
            {
                return false;
            }
            using (var appContext = new LFFormsEntities())
            {
                {
                    List<cf_roles> roles = appContext.cf_roles.Include("cf_authorization_objects").Where(r => roleListFiltered.Contains(r.role_name)).ToList();
                     foreach (var aRole in roles)
                    {
                        if (aRole.cf_authorization_objects.Any(ao => ao.authorization_object_id == authorizationObjects))
                            return true;
                    }
                }
                return false;
            }

        }

        /// <summary>
        /// Like FormsRoleObject.BusinessProcessesHasRole, null means a system administrator with
        /// access to every business process.
        /// </summary>
        public List<int> BusinessProcessesThatHasRole(FormsBusinessProcessRole role)
        {
            var roles = GetRoles();
            if (roles.DoesHasRole(FormsSystemRole.SystemAdmin))
            {
                return null;
            }

            return roles.BusinessProcessesHasRole(role);
        }

        /// <summary>
        /// Requires both the participant flag for the SID and membership of the built-in tenant 0.
        /// </summary>
        public bool IsParticipant()
        {
            if (HttpContext.Current.User == null || !HttpContext.Current.User.Identity.IsAuthenticated)
            {
                return false;
            }
            ObnevioIdentity identity = (ObnevioIdentity)HttpContext.Current.User.Identity;
            var isParticipant = cf_users.IsParticipantUser(FormsAppContext.Current,identity.SID);
            return isParticipant && identity.TenantId == 0;
        }

        /// <summary>
        /// Checks to see if user has at least the role specified (within the given scope). If the role has bpId (non-negative),
        /// it checks with the BP Role as well
        /// </summary>
        public bool IsUserInRole(FormsSystemRole role, TenantScope scope = TenantScope.All)
        {
            if (HttpContext.Current.User == null || !HttpContext.Current.User.Identity.IsAuthenticated || HttpContext.Current.User as RolePrincipal == null)
            {
                return false;
            }

            if (!WithInScope(scope, -1))
            {
                return false;
            }

            var roles = GetRoles();
            return roles.DoesHasRole(role);
        }

        public bool IsUserInRole(FormsBusinessProcessRole role, int businessProcessId, TenantScope scope = TenantScope.All)
        {
            if (HttpContext.Current.User == null || !HttpContext.Current.User.Identity.IsAuthenticated || HttpContext.Current.User as RolePrincipal == null)
            {
                return false;
            }

            // The business process must belong to the user's tenant before the cached role map is
            // consulted.
            if (!WithInScope(scope, businessProcessId))
            {
                return false;
            }

            var roles = GetRoles();
            return roles.DoesBusinessProcessHasRole(businessProcessId, role);
        }

        public ObnevioIdentity GetObnevioIdentity()
        {
            if (HttpContext.Current.User == null || !HttpContext.Current.User.Identity.IsAuthenticated || HttpContext.Current.User as RolePrincipal == null)
            {
                return null;
            }
            return (ObnevioIdentity)((RolePrincipal)HttpContext.Current.User).Identity;
        }

        /// <summary>
        /// Scope All needs no tenant test, BuiltInOnly needs tenant 0, and Registered needs any
        /// other tenant. A bpId of 0 or less then passes; otherwise the business process must be in
        /// the user's tenant. Example: Registered, tenant 5, bpId 12 returns IsBPInTenant(12, 5).
        /// Without an ObnevioIdentity, only BuiltInOnly can pass, checked against tenant 0.
        /// </summary>
        public bool WithInScope(TenantScope scope,int bpId)
        {
                var user = HttpContext.Current.User as RolePrincipal;
                var identity = user.Identity as ObnevioIdentity;
                if (identity != null)
                {
                    //check whether the user belongs to the built-in tenant
                    var isTenant0User = identity.TenantId == 0;

                    if (scope == TenantScope.BuiltInOnly && !isTenant0User)
                    {
                        return false;
                    }
                    else if (scope == TenantScope.Registered)
                    {
                        if (isTenant0User)
                            return false;
                    }
                    if(bpId <= 0) return true;
                    return cf_tenants.IsBPInTenant(FormsAppContext.Current,bpId, identity.TenantId);
                }
                if (scope == TenantScope.BuiltInOnly)
                {
                    if (bpId <= 0) return true;
                    return cf_tenants.IsBPInTenant(FormsAppContext.Current, bpId, LfFormsTenant.TENANT_BUILTIN);
                }

                return false;
        }

        /// <summary>
        /// check if the user has certain permissions with respect to the Forms System
        /// </summary>
        public FormsRoleObject GetRoles()
        {
            FormsRoleObject role;
            if (HttpContext.Current.User == null || !HttpContext.Current.User.Identity.IsAuthenticated || HttpContext.Current.User as RolePrincipal == null)
            {
                return null;
            }
            RolePrincipal rolePrincipal = HttpContext.Current.User as RolePrincipal;
            ObnevioIdentity userInfo = (ObnevioIdentity)rolePrincipal.Identity;

            string sid = userInfo.SID;
            int tenantId = userInfo.TenantId;
            // The key joins the SID and the tenant id as text, so one SID in two tenants gets two
            // entries; for example tenant 3 adds "3" to the SID.
            var cacheKey = sid + Convert.ToString(tenantId);
            var rolePresent = RoleRepository.TryGetValue(cacheKey, out role);
            if (rolePresent)
            {
                return role;
            }
            var providerInstance = Roles.Provider as LfFormsRoleProvider;
            role = providerInstance.GetRolesForCurrentUser();
            // If another request cached a value for the same key meanwhile, this newly built
            // object replaces it.
            RoleRepository.AddOrUpdate(cacheKey, role, (key, oldValue) => role);
            return role;
        }

        /// <summary>
        /// A bpId of -1 removes nothing. Otherwise every user and user-group assignment applied to
        /// that business process is removed from the context, and no save call is made.
        /// </summary>
        public void RemoveAccountsInRoles(int bpId)
        {
            var dbContext = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
            if (bpId != -1)
            {
                var userRolesForBP = from ur in dbContext.cf_users_in_role
                                     where ur.bizprocess_applied == bpId
                                     select ur;
                foreach (var userRole in userRolesForBP)
                {
                    dbContext.cf_users_in_role.Remove(userRole);
                }
                var userGroupRolesForBP = from ugr in dbContext.cf_usergroups_in_role
                                          where ugr.bizprocess_applied == bpId
                                          select ugr;
                foreach (var userGroupRole in userGroupRolesForBP)
                {
                    dbContext.cf_usergroups_in_role.Remove(userGroupRole);
                }
            }
        }
        public void AddUserToRole(string sid, string roleName, int businessProcessId)
        {
            var providerInstance = Roles.Provider as LfFormsRoleProvider;
            providerInstance.AddUserToRole(sid, roleName, businessProcessId);
        }

        public void AddUserToRole(string sid, int roleId, int businessProcessId)
        {
            var providerInstance = Roles.Provider as LfFormsRoleProvider;
            providerInstance.AddUserToRole(sid, roleId, businessProcessId);
        }

        public int GetRoleIdByName(string roleName)
        {
            var providerInstance = Roles.Provider as LfFormsRoleProvider;
            return providerInstance.GetRoleIdByName(roleName);
        }

        /// <summary>
        /// Null means a system administrator who can see all views. Otherwise the view filter
        /// matches the user's own SID, the group SIDs from the session found by the authentication
        /// code, and the business processes the user administers, within the user's tenant.
        /// </summary>
        public int[] GetAvailableViewIdList()
        {
            //if the user is a system admin, return null representing that the user has access to all views
            var roles = GetRoles();
            if (roles.DoesHasRole(FormsSystemRole.SystemAdmin))
            {
                return null;
            }

            var authCode = ((ObnevioIdentity)HttpContext.Current.User.Identity).AuthenticationCode;

            string userSid = ((ObnevioIdentity)HttpContext.Current.User.Identity).SID;
            int tenantId = ((ObnevioIdentity)HttpContext.Current.User.Identity).TenantId;
            var sids = FormsSessionManager.Sessions[authCode].GetAllGroupSids() ?? new List<string>();
            // The user's own SID is added last, so views assigned directly to the user match even
            // when the session lists no groups.
            sids.Add(userSid);

            var bpIdsAdmin = LfFormsRoles.Current.BusinessProcessesThatHasRole(FormsBusinessProcessRole.Admin);
            var availableViewList = ViewProfile.GetViewProfileByFilter(FormsAppContext.Current, sids, bpIdsAdmin, tenantId);

            return availableViewList.Select(r => r.ViewId).ToArray();
        }

        /// <summary>
        /// Current Singletone
        /// </summary>
        private static LfFormsRoles current { get; set; }
        /// <summary>
        /// Created lazily on first access and then shared by every caller.
        /// </summary>
        public static LfFormsRoles Current
        {
            get
            {
                if (current == null)
                {
                    current = new LfFormsRoles();
                }
                return current;
            }
        }
    }

}
