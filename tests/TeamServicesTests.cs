/*
 * QueryServicesTestBase gives each test its own saved tenant, users mapped to a tenant role, saved
 * teams, and a signed-in user on the current thread. Dispose clears that user. TeamServicesTests
 * uses it to drive TeamServices. It checks listing with filter, sort, paging and field selection,
 * the rights a caller sees, and the error codes for unknown ids and missing privileges. Role
 * checks through LfFormsRoles.Current follow whichever user SignIn set last, so the order of
 * SignIn calls matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Data of the query-service tests: a tenant of their own, users with a tenant role, teams, and the signed-in user
    /// (as the web application signs it in, with its ObnevioIdentity on the thread).
    /// </summary>
    public abstract class QueryServicesTestBase : IDisposable
    {
        /// <summary>
        /// These fields are internal, so derived tests such as TeamImportExportTests compare
        /// against tenant and tag directly.
        /// </summary>
        internal readonly TestAppContext app = new TestAppContext();
        internal readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        internal readonly cf_tenants tenant;

        protected QueryServicesTestBase()
        {
            tenant = new cf_tenants { name = "tenant " + tag, date_created = DateTime.UtcNow };
            app.GetPersistenceContext().cf_tenants.Add(tenant);
            // The tenant is saved at once, so tenant.tenant_id is already assigned when User and
            // Team copy it.
            app.GetPersistenceContext().SaveChanges();
        }

        /// <summary>A user of the test's tenant whose tenant mapping gives it the system role of that name and type ("u", "s" or "p").</summary>
        internal cf_users User(string name, string roleName, string roleType, int kind = 0)
        {
            var db = app.GetPersistenceContext();
            // An existing role with the same lowered name and type is reused, otherwise one is
            // added. The match compares lowered_role_name to roleName unchanged, so callers pass
            // lower-case names.
            var role = db.cf_roles.FirstOrDefault(r => r.lowered_role_name == roleName && r.role_type == roleType)
                ?? db.cf_roles.Add(new cf_roles { role_name = roleName, lowered_role_name = roleName, role_type = roleType });
            // kind only sets is_domainaccount. The participant test passes 3.
            var user = new cf_users { username = name + tag, sid = name + tag, is_activated = 1, is_domainaccount = kind };
            db.cf_users.Add(user);
            db.cf_tenant_user_mapping.Add(new cf_tenant_user_mapping { cf_users = user, tenant_id = tenant.tenant_id, cf_roles = role });
            // This save assigns user_id before the snapshot row copies it.
            db.SaveChanges();
            db.cf_user_snapshot.Add(new cf_user_snapshot { user_id = user.user_id, username = user.username, sid = user.sid });
            db.SaveChanges();
            return user;
        }

        /// <summary>Signs the user in (as the web application does, with its ObnevioIdentity) and returns the query context.</summary>
        internal WebApiContext SignIn(cf_users user)
        {
            // The principal gets an empty role array. The ObnevioIdentity carries the user's name,
            // sid, tenant id and user id.
            Thread.CurrentPrincipal = new GenericPrincipal(new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id), new string[0]);
            // The stub repeats the sid, user id and tenant id of the identity set on the thread
            // above.
            return new WebApiContext { AppContext = app, CurrentLogonUserStub = new LfFormsUser(app) { SID = user.sid, UserId = user.user_id, TenantId = tenant.tenant_id } };
        }

        /// <summary>
        /// Each listed user joins with the given admin rights and always PerformTask member rights.
        /// Unlike the repository tests' helper, the team is saved before it is returned.
        /// </summary>
        internal team Team(string name, params Tuple<cf_users, TeamAdminRights>[] members)
        {
            var t = new team { name = name + tag, tenant_id = tenant.tenant_id, date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow };
            foreach (var m in members)
            {
                t.team_member.Add(new team_member
                {
                    cf_users = m.Item1, user_id = m.Item1.user_id, user_group_id = m.Item1.user_id, type = 0, admin_rights = m.Item2,
                    member_rights = TeamMemberRights.PerformTask, join_date = DateTime.UtcNow, date_updated = DateTime.UtcNow
                });
            }
            app.GetPersistenceContext().team.Add(t);
            app.GetPersistenceContext().SaveChanges();
            return t;
        }

        public void Dispose()
        {
            // Clearing the principal keeps a later test on this thread from running as the last
            // signed-in user.
            Thread.CurrentPrincipal = null;
        }

    }

    /// <summary>The team query service over the stand-in database: listing (filter, sort, paging, fields), rights, errors.</summary>
    public class TeamServicesTests : QueryServicesTestBase
    {
        [Fact]
        public void ListsTeamsFilteredSortedPagedWithTheSelectedFields()
        {
            var ctx = SignIn(User("viewer", "user", "u"));
            Team("gamma"); Team("alpha"); Team("beta");
            // Only id and name are requested, so the other fields of the returned teams stay
            // unset.
            var services = new TeamServices(ctx, "id,name", "", "", "");
            // The tag is the search text, so only this test's three teams are listed. Example:
            // limit 2, offset 0, name_asc gives alpha and beta. Offset 2 leaves gamma. name_des
            // over limit 10 gives all three in reverse order.
            string[] Names(int limit, int offset, string sort) => services.Get(limit, offset, sort, tag, new List<string>()).TeamDCList.Select(t => t.Name).ToArray();

            Assert.Equal(new[] { "alpha" + tag, "beta" + tag }, Names(2, 0, "name_asc"));
            Assert.Equal(new[] { "gamma" + tag }, Names(2, 2, "name_asc"));
            Assert.Equal(new[] { "gamma" + tag, "beta" + tag, "alpha" + tag }, Names(10, 0, "name_des"));
            // Description and DateCreated were not among the selected fields, so they come back
            // null.
            var first = services.Get(1, 0, "name_asc", tag, new List<string>()).TeamDCList.Single();
            Assert.NotNull(first.Id);
            Assert.Null(first.Description);
            Assert.Null(first.DateCreated);
        }

        [Fact]
        public void RightsComeFromTheTenantRoleAndTheTeamMembership()
        {
            var named = User("named", "user", "u");
            var admin = User("sysadmin", "system administrator", "s");
            var participant = User("participant", "participant", "p", kind: 3);
            var t = Team("crew", Tuple.Create(named, TeamAdminRights.Administrator));

            // named joined the team as Administrator and sees that value. The system administrator
            // is not a member, so it sees 0.
            Assert.Equal((long)TeamAdminRights.Administrator, new TeamServices(SignIn(named), "yourAdminRights", "", "", "").Get(t.id, -1, 0, "").YourAdminRights);
            Assert.Equal(0, new TeamServices(SignIn(admin), "yourAdminRights", "", "", "").Get(t.id, -1, 0, "").YourAdminRights);
            // Each role check below answers for the user signed in just before it.
            SignIn(admin);
            Assert.True(LfFormsRoles.Current.IsUserInRole(app, FormsBusinessProcessRole.SYSTEM_ADMIN));
            SignIn(named);
            Assert.False(LfFormsRoles.Current.IsUserInRole(app, FormsBusinessProcessRole.SYSTEM_ADMIN));
            Assert.True(LfFormsRoles.Current.IsUserInRole(app, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO));
            var ctx = SignIn(participant);
            // The participant, with role type "p" and kind 3, lacks this role, and creating a team
            // then fails with InsufficientPrivileges.
            Assert.False(LfFormsRoles.Current.IsUserInRole(app, FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO));
            var refused = Assert.Throws<LFFormsException>(() => new TeamServices(ctx, "name", "", "", "").Create(new TeamDC { Name = "mine" + tag }));
            Assert.Equal(FormsErrorCode.InsufficientPrivileges, refused.GetErrorCode());
        }

        [Fact]
        public void UnknownTeamIdAndMissingRightsAreRefused()
        {
            var member = User("member", "user", "u");
            var manager = User("manager", "user", "u");
            var t = Team("renamed", Tuple.Create(member, TeamAdminRights.None), Tuple.Create(manager, TeamAdminRights.Administrator));

            // No team has id -7, so Get fails with TeamIdNotFound instead of returning an empty
            // result.
            var unknown = Assert.Throws<LFFormsException>(() => new TeamServices(SignIn(member), "name", "", "", "").Get(-7, -1, 0, ""));
            Assert.Equal(FormsErrorCode.TeamIdNotFound, unknown.GetErrorCode());
            // A member with TeamAdminRights.None may not rename the team.
            var refused = Assert.Throws<LFFormsException>(() => new TeamServices(SignIn(member), "name", "", "", "").Update(t.id, new TeamDC { Name = "taken" + tag }, member));
            Assert.Equal(FormsErrorCode.InsufficientPrivileges, refused.GetErrorCode());

            new TeamServices(SignIn(manager), "name", "", "", "").Update(t.id, new TeamDC { Name = "new" + tag }, manager);
            // The rename is committed before a separate context reads the name back from the
            // database.
            app.Commit(); // as the controller does after the update
            using (var fresh = StandInDatabase.Context())
            {
                Assert.Equal("new" + tag, fresh.team.Single(x => x.id == t.id).name);
            }
        }
    }
}
