/*
 * Creates a process under a new business process and gives one user the "admin" role on it and
 * another the "data admin" role. It then checks role lookups by process id for whichever user is
 * signed in. It covers IsUserInRoleByPid with and without tenant scope, and the list of business
 * processes where the signed-in user holds a role.
 */
using System;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>LfFormsRoles.IsUserInRoleByPid: the role on the business process that a process (version) belongs to.</summary>
    public class RoleByProcessIdTests : QueryServicesTestBase
    {
        [Fact]
        public void DesignerRightIsTheAdminTierOfTheProcesssBusinessProcess()
        {
            var db = app.GetPersistenceContext();
            var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, is_activated = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow } };
            db.cf_bp_processes.Add(process);
            var admin = User("admin", "user", "u");
            var dataAdmin = User("dataadmin", "user", "u");
            // Saving assigns the process's bp_id, which the role rows below refer to.
            db.SaveChanges();
            foreach (var held in new[] { Tuple.Create(admin, "admin"), Tuple.Create(dataAdmin, "data admin") })
            {
                // An existing business role row with that lowered name is reused, and otherwise a
                // new one is added with role type "b".
                var role = db.cf_roles.FirstOrDefault(r => r.lowered_role_name == held.Item2 && r.role_type == "b")
                    ?? db.cf_roles.Add(new cf_roles { role_name = held.Item2, lowered_role_name = held.Item2, role_type = "b" });
                // bizprocess_applied limits the role to this business process.
                db.cf_users_in_role.Add(new cf_users_in_role { cf_users = held.Item1, bizprocess_applied = process.bp_id.Value, cf_roles = role, date_updated = DateTime.UtcNow });
                db.SaveChanges();
            }

            SignIn(admin);
            Assert.True(LfFormsRoles.Current.IsUserInRoleByPid(app, FormsBusinessProcessRole.B_DESIGNER, process.process_id, TenantScope.Tenant));
            // A process id that differs from the one set up here must not match.
            Assert.False(LfFormsRoles.Current.IsUserInRoleByPid(app, FormsBusinessProcessRole.B_DESIGNER, process.process_id + 100000, TenantScope.Tenant));
            SignIn(dataAdmin);
            Assert.True(LfFormsRoles.Current.IsUserInRoleByPid(app, FormsBusinessProcessRole.FormsApprover, process.process_id));
            // Data admin covers approving but not form design.
            Assert.False(LfFormsRoles.Current.IsUserInRoleByPid(app, FormsBusinessProcessRole.FormDesigner, process.process_id));
            Assert.Equal(new[] { process.bp_id.Value }, LfFormsRolesServices.Current.BusinessProcessesThatHasRole(app, FormsBusinessProcessRole.BUSINESS_PROCESS_ROLE_VIEWER, false));
            // The data admin holds the designer right on no business process, so the list is
            // empty.
            Assert.Empty(LfFormsRolesServices.Current.BusinessProcessesThatHasRole(app, FormsBusinessProcessRole.B_DESIGNER));
        }
    }
}
