using System.Collections.Generic;
using System.Linq;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using QuaraZo.EntityModels;

namespace E_Forms.Models.ViewModels
{
    /// <summary>
    /// The User Management tab of a tenant: its users, activated (mapped to the tenant) or invited (an invitation in
    /// cf_users_sign_up), each with its role in the tenant; the rows of the cf_v_signup_user_in_role view, made here
    /// from those tables.
    /// </summary>
    public class UserManagementViewModel : AuthorizationBaseModel
    {
        private readonly int tenantId;

        public UserManagementViewModel() : base("usermanagement")
        {
        }

        public UserManagementViewModel(int tenantId) : this()
        {
            this.tenantId = tenantId;
        }

        /// <summary>The outcome of the last <see cref="UpdateUser"/>.</summary>
        public SignUpStatus Status { get; private set; }

        /// <summary>The tenant's activated users (id: the user id) and invitations (id: the invitation id), by e-mail.</summary>
        public List<cf_v_signup_user_in_role> GetSignUpUsers()
        {
            var db = FormsAppContext.Current.GetPersistenceContext();
            var roles = db.cf_roles.ToDictionary(r => r.role_id, r => r.role_name);
            var users = db.cf_tenant_user_mapping.Where(m => m.tenant_id == tenantId && m.cf_users != null).ToList()
                .Select(m => new cf_v_signup_user_in_role()
                {
                    id = m.cf_users.user_id,
                    Email = m.cf_users.username,
                    is_activated = 1,
                    tenant_id = tenantId,
                    role_id = m.cf_roles == null ? 0 : m.cf_roles.role_id,
                    role_name = m.cf_roles == null ? null : m.cf_roles.role_name
                });
            var invited = cf_users_sign_up.GetTenantRegistrations(FormsAppContext.Current, tenantId)
                .Select(s => new cf_v_signup_user_in_role()
                {
                    id = s.signup_id,
                    Email = s.fullname,
                    is_activated = 0,
                    tenant_id = tenantId,
                    role_id = s.role_id,
                    role_name = roles.ContainsKey(s.role_id) ? roles[s.role_id] : null
                });
            return users.Concat(invited).OrderBy(u => u.Email).ToList();
        }

        /// <summary>Gives the activated user or the invitation <paramref name="user"/> names the role it carries, and saves.</summary>
        public void UpdateUser(cf_v_signup_user_in_role user)
        {
            var db = FormsAppContext.Current.GetPersistenceContext();
            var role = db.cf_roles.FirstOrDefault(r => r.role_id == user.role_id);
            Status = SignUpStatus.NoRegistration;
            if (role == null)
            {
                return;
            }
            if (user.is_activated == 1)
            {
                var mapping = db.cf_tenant_user_mapping.FirstOrDefault(m => m.tenant_id == tenantId && m.user_id == user.id);
                if (mapping != null)
                {
                    mapping.cf_roles = role;
                    Status = SignUpStatus.Success;
                }
            }
            else
            {
                var signup = cf_users_sign_up.GetRegistrationById(FormsAppContext.Current, user.id);
                if (signup != null && signup.tenant_id == tenantId)
                {
                    signup.role_id = role.role_id;
                    Status = SignUpStatus.Success;
                }
            }
            FormsAppContext.Current.Commit();
        }
    }
}
