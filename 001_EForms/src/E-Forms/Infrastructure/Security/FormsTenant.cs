/*
 * Handles tenant membership: it tells whether the signed-in identity belongs to the built-in
 * tenant (id 0) and adds or removes a user's tenant mapping on an entity context. Removal also
 * drops the user's role assignments for business processes owned by that tenant. The Current
 * instance is created lazily and can be replaced. No save call is made here, so changes stay on
 * the context.
 */
using QuaraZo.Api.DataContract;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils;

namespace E_Forms.Infrastructure.Security
{
    public class LfFormsTenant
    {
        public const int TENANT_BUILTIN = 0;
        public static bool IsBuiltInTenant()
        {
            // The identity is read with "as", so an identity of another type gives null.
            var identity = HttpContext.Current.User.Identity as ObnevioIdentity;
            return  identity.TenantId == TENANT_BUILTIN;
        }
        private static LfFormsTenant _current;
        public static LfFormsTenant Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new LfFormsTenant();
                    return _current;
                }
                return _current;
            }
            set     {
                _current = value;
                    }
        }
        /// <summary>
        /// First throws if no tenant has tenantId. The role is attached only when roleId is found,
        /// and otherwise the mapping is added without one. The mapping is added to both the
        /// tenant's and the user's collections.
        /// </summary>
        public void AddUserToTenant(IEntityContext appContext, cf_users user, int tenantId,int roleId)
        {
            var db = EntityModelHelper.GetEntityContext(appContext);
            var targetTenant = db.cf_tenants.First(r => r.tenant_id == tenantId);
            var mapping = new QuaraZo.EntityModels.cf_tenant_user_mapping() { tenant_id = tenantId, user_id = user.user_id };

            var role = db.cf_roles.Where(x => x.role_id == roleId).FirstOrDefault();
            if (role != null)
                mapping.cf_roles = role;
            targetTenant.cf_tenant_user_mapping.Add(mapping);
            user.cf_tenant_user_mapping.Add(mapping);
        }

        public void RemoveUserFromTenant(IEntityContext appContext, int userId, int tenantId, string sid)
        {
            /*
            1. remove from tenant table
            2. remove all role assignments related
            */
            var db = EntityModelHelper.GetEntityContext(appContext);
            var userInTenant = db.cf_tenant_user_mapping.Where(t => t.user_id == userId
                                                                                           && t.tenant_id == tenantId)
                                                                                    .FirstOrDefault();
            if (userInTenant != null)
            {
                // If sid matches the user being removed, the exception is raised before anything
                // is removed, so neither the mapping nor the role assignments are touched.
                if (string.Compare(userInTenant.cf_users.sid, sid) == 0)
                {
                    throw new FormsException(FormsResource.Properties.Resources.ERR_DELETE_SELF);
                }
                db.cf_tenant_user_mapping.Remove(userInTenant);
            }
            // Runs even when no mapping was found. Rows with bizprocess_applied -1 are not tied to
            // a business process and are kept; only rows whose business process has this tenantId
            // are removed.
            var tenantUserPairs = (from r in db.cf_users_in_role
                                  where  r.bizprocess_applied != -1 && r.user_id == userId &&
                                  db.cf_business_processes.Any(bp => bp.bp_id == r.bizprocess_applied && bp.tenant_id == tenantId) 
                                  select r).ToList();
            foreach (var assignment in tenantUserPairs)
            {
                db.cf_users_in_role.Remove(assignment);
            }
        }
    }
}
