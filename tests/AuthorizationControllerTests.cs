/*
 * Runs AuthorizationController's user-management actions through WebRequest.RunAction, each as an
 * ObnevioIdentity mapped to a System Administrator role in a freshly created tenant. The first
 * test adds a Forms user to the tenant, changes its role with UpdateUser, lists it and deletes it.
 * The second seeds groups of tenant 0 and checks filtering, sorting, paging and role ids in the
 * named and participant account lists. The third adds a participant through
 * BusinessProcessController.AddParticipants and then finds it in the participant list. Every name
 * carries a random tag, so the filters match only this run's rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using E_Forms.Controllers;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The User Management tab of the authorization screens, its actions run as MVC runs them.</summary>
    public class AuthorizationControllerTests
    {
        /// <summary>
        /// Builds a new AuthorizationController for each call and runs the action by name, with the
        /// given parameters, as the given identity.
        /// </summary>
        private static object Run(string method, Dictionary<string, object> parameters, ObnevioIdentity identity)
        {
            return WebRequest.RunAction(r => new AuthorizationController(), method, null, parameters, identity, false);
        }

        /// <summary>
        /// GetUserManagement answers JSON inside a ContentResult. The JSON is deserialized into
        /// view rows so that tests can look users up by Email.
        /// </summary>
        private static List<cf_v_signup_user_in_role> Listed(ObnevioIdentity admin)
        {
            var content = (ContentResult)Run("GetUserManagement", new Dictionary<string, object>(), admin);
            return new JavaScriptSerializer().Deserialize<List<cf_v_signup_user_in_role>>(content.Content);
        }

        [Fact]
        public void AFormsUserAddedToTheTenantIsGivenARoleListedAndRemoved()
        {
            // Eight hex characters of a new GUID make names, SIDs and the tenant unique to this
            // run.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var app = new TestAppContext();
            var db = app.GetPersistenceContext();
            var tenant = db.cf_tenants.Add(new cf_tenants { name = "tenant" + tag });
            // Roles are created fresh rather than looked up. The Creator name carries the tag, so
            // the role_name checked later can only be this one.
            var adminRole = db.cf_roles.Add(new cf_roles { role_name = "System Administrator", lowered_role_name = "system administrator", role_type = "s" });
            var userRole = db.cf_roles.Add(new cf_roles { role_name = "User", lowered_role_name = "user", role_type = "s" });
            var creator = db.cf_roles.Add(new cf_roles { role_name = "Creator" + tag, lowered_role_name = "creator", role_type = "s" });
            var admin = db.cf_users.Add(new cf_users { username = "admin" + tag, sid = "S-1-11-" + tag, is_activated = 1, user_type = UserType.FormUser });
            var user = db.cf_users.Add(new cf_users { username = "user" + tag + "@example.com", sid = "S-1-12-" + tag, is_activated = 1, user_type = UserType.FormUser });
            db.cf_tenant_user_mapping.Add(new cf_tenant_user_mapping { cf_tenants = tenant, cf_users = admin, cf_roles = adminRole });
            // Committing first gives the tenant, roles and users their generated ids before
            // AddUserToTenant uses them.
            app.Commit();
            // The user joins with the plain User role, which UpdateUser below is expected to
            // replace with Creator.
            LfFormsTenant.Current.AddUserToTenant(app, user, tenant.tenant_id, userRole.role_id);
            app.Commit();
            // The identity carries the new tenant's id and the admin's user id, so the actions
            // work within that tenant.
            var identity = new ObnevioIdentity(admin.username, null, admin.sid, tenant.tenant_id, admin.user_id);

            // The update sends a view row holding the user's id, activation flag and the new role
            // id.
            var updated = (ContentResult)Run("UpdateUser", new Dictionary<string, object>
                { { "user", new cf_v_signup_user_in_role { id = user.user_id, is_activated = 1, role_id = creator.role_id } } }, identity);
            // The test takes Status 1 in the JSON answer as success.
            Assert.Contains("\"Status\":1", updated.Content);
            // The listing reports the username as Email, and exactly one row is expected to match.
            var listed = Listed(identity).Single(u => u.Email == user.username);
            Assert.Equal(1, listed.is_activated);
            Assert.Equal(creator.role_name, listed.role_name);

            Run("DeleteUser", new Dictionary<string, object> { { "id", user.user_id }, { "isActivated", true } }, identity);
            Assert.DoesNotContain(Listed(identity), u => u.Email == user.username);
            Assert.Contains(Listed(identity), u => u.Email == admin.username);
            // A fresh context reads the database directly instead of entities cached by app. No
            // tenant mapping of the deleted user may remain in any tenant.
            Assert.False(new TestAppContext().GetPersistenceContext().cf_tenant_user_mapping.Any(m => m.user_id == user.user_id));
        }

        [Fact]
        public void TheNamedAndParticipantAccountListsAreFilteredSortedAndPagedWithTheirRoles()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var app = new TestAppContext();
            var db = app.GetPersistenceContext();
            var adminRole = db.cf_roles.Add(new cf_roles { role_name = "System Administrator", lowered_role_name = "system administrator", role_type = "s" });
            var creator = db.cf_roles.Add(new cf_roles { role_name = "Creator", lowered_role_name = "creator", role_type = "s" });
            var admin = db.cf_users.Add(new cf_users { username = "admin" + tag, sid = "S-1-13-" + tag, is_activated = 1, user_type = UserType.FormUser });
            // The admin's mapping creates its tenant inline. The tenant's id is read back through
            // the mapping after commit.
            db.cf_tenant_user_mapping.Add(new cf_tenant_user_mapping { cf_tenants = db.cf_tenants.Add(new cf_tenants { name = "tenant" + tag }), cf_users = admin, cf_roles = adminRole });
            // groups of the default tenant (0), whose mappings need no tenant row (a user's would): two Forms groups, an LDAP group (a participant)
            foreach (var group in new[] { "a", "b", "l" })
            {
                // Group a gets the admin role, while b and l get Creator. Group l has group_type A
                // and the others F, which makes l the participant and a and b named accounts.
                db.cf_tenant_group_mapping.Add(new cf_tenant_group_mapping { tenant_id = 0, cf_roles = group == "a" ? adminRole : creator,
                    cf_usergroups = new cf_usergroups { full_group_name = group + tag, sid = "S-1-14-" + group + tag, group_type = group == "l" ? "A" : "F", is_activated = 1 } });
            }
            app.Commit();
            // The admin's single mapping supplies the tenant id for the identity.
            var identity = new ObnevioIdentity(admin.username, null, admin.sid, admin.cf_tenant_user_mapping.Single().tenant_id, admin.user_id);

            // Descending name order puts b before a. Offset 1 with limit 1 therefore skips b and
            // returns only a, while the total still counts both.
            var content = (ContentResult)Run("GetAuthNamedUsers", new Dictionary<string, object>
                { { "filter", tag }, { "sort", "name_des" }, { "offset", 1 }, { "limit", 1 }, { "include", "user,group" } }, identity);
            Assert.Contains("\"totalNumberOfAccounts\":2", content.Content);
            // The row is matched as serialized: Password and RDN are empty and RoleId is the admin
            // role's id.
            Assert.Contains("\"Name\":\"a" + tag + "\",\"Password\":\"\",\"RDN\":\"\",\"RoleId\":" + adminRole.role_id, content.Content);
            Assert.DoesNotContain("b" + tag, content.Content);
            content = (ContentResult)Run("GetAuthLDAPAndPUsers", new Dictionary<string, object>
                { { "filter", tag }, { "sort", "name_asc" }, { "offset", 0 }, { "limit", 10 }, { "include", "user,group" } }, identity);
            // Group l is expected in the participant list with RoleId written as 5, not as the id
            // of the Creator role it was mapped to.
            Assert.Contains("\"Name\":\"l" + tag + "\",\"Password\":\"\",\"RDN\":\"\",\"RoleId\":5", content.Content);
        }

        [Fact]
        public void AParticipantAddedThroughTheSecurityPageIsListedAmongTheParticipants()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var app = new TestAppContext();
            var db = app.GetPersistenceContext();
            // a new installation's Default tenant (0), which the participants join, and the server id their SIDs are made from
            if (!db.cf_tenants.Any(t => t.tenant_id == 0))
            {
                var tenant = db.cf_tenants.Add(new cf_tenants { name = "Default" });
                app.Commit();
                db.Database.ExecuteSqlCommand("UPDATE cf_tenants SET tenant_id = 0 WHERE tenant_id = " + tenant.tenant_id);
            }
            // A FormsServerId is added only when none exists, so an existing server id is kept.
            if (!db.cf_options.Any(o => o.option_name == "FormsServerId"))
            {
                db.cf_options.Add(new cf_options { option_name = "FormsServerId", option_value = Guid.NewGuid().ToString(), tenant_id = 0 });
            }
            var adminRole = db.cf_roles.Add(new cf_roles { role_name = "System Administrator", lowered_role_name = "system administrator", role_type = "s" });
            // This admin is UserType.Normal, unlike the FormUser admins of the other tests.
            var admin = db.cf_users.Add(new cf_users { username = "admin" + tag, sid = "S-1-15-" + tag, is_activated = 1, user_type = UserType.Normal });
            db.cf_tenant_user_mapping.Add(new cf_tenant_user_mapping { cf_tenants = db.cf_tenants.Add(new cf_tenants { name = "tenant" + tag }), cf_users = admin, cf_roles = adminRole });
            app.Commit();
            var identity = new ObnevioIdentity(admin.username, null, admin.sid, admin.cf_tenant_user_mapping.Single().tenant_id, admin.user_id);

            // AddParticipants takes the accounts to add together with the listing parameters. Its
            // answer is expected to list the new participant by name.
            var added = (ContentResult)WebRequest.RunAction(r => new BusinessProcessController(), "AddParticipants", null, new Dictionary<string, object>
                { { "accounts", new List<cf_v_user_group_in_role> { new cf_v_user_group_in_role { Name = "carol" + tag, RDN = "Carol", Password = "secret" } } }, { "filter", tag }, { "sort", "name_asc" }, { "offset", 0 }, { "limit", 10 }, { "include", "user,group" } }, identity, false);
            Assert.Contains("\"Name\":\"carol" + tag + "\"", added.Content);
            // The same account is then expected in the authorization controller's participant
            // list.
            var listed = (ContentResult)Run("GetAuthLDAPAndPUsers", new Dictionary<string, object>
                { { "filter", tag }, { "sort", "name_asc" }, { "offset", 0 }, { "limit", 10 }, { "include", "user,group" } }, identity);
            Assert.Contains("\"Name\":\"carol" + tag + "\"", listed.Content);
        }
    }
}
