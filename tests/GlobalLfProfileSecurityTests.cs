/*
 * Sets up one profile bound to one business process, with one user and one group on the profile's
 * security list. It then asks GlobalLfProfileSecurityService.CheckSecurity about several users.
 * MayUse makes each user the current principal, carrying the given group SIDs, and clears the HTTP
 * context afterwards. A process id of -1 names no process, so the user list, the groups and the
 * administrator type decide.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Web;
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Who may use a global repository profile (GlobalLfProfileSecurityService.CheckSecurity): any user in a business process
    /// bound to it; elsewhere the users and the groups its security lists, and the system administrators; nobody else.
    /// </summary>
    public class GlobalLfProfileSecurityTests : QueryServicesTestBase
    {
        private bool MayUse(cf_users user, int bpId, int profileId, params string[] groupSids)
        {
            // Group membership is handed to the identity as a JSON array of SIDs.
            var identity = new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id, Newtonsoft.Json.JsonConvert.SerializeObject(groupSids));
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null)) { User = new GenericPrincipal(identity, new string[0]) };
            // The HTTP context and the thread hold the same principal, but only the HTTP context
            // is cleared in finally.
            Thread.CurrentPrincipal = HttpContext.Current.User;
            try
            {
                return new GlobalLfProfileSecurityService(app, new GlobalLfProfileRepository(app), LfFormsRoles.Current).CheckSecurity(bpId, profileId);
            }
            finally
            {
                // The context is cleared even when the check throws, so the next call starts with
                // no current request.
                HttpContext.Current = null;
            }
        }

        [Fact]
        public void TheProfilesSecurityListAndBoundProcessesDecide()
        {
            var db = app.GetPersistenceContext();
            var listed = User("listed", "user", "u");
            var member = User("member", "user", "u");
            var other = User("other", "user", "u");
            var admin = User("admin", "system administrator", "s");
            // This SID is the one passed to MayUse for the member user, which makes that user a
            // member of the listed group.
            var group = db.cf_usergroups.Add(new cf_usergroups { full_group_name = "clerks" + tag, friendly_name = "clerks", sid = "clerks" + tag, is_activated = 1 });
            var bound = new cf_business_processes { name = "bound" + tag, pm_date_updated = DateTime.UtcNow, tenant_id = tenant.tenant_id };
            var profile = new global_lfrepo_profiles { name = "archive" + tag, server = "repo", repository = "R", username = "clerk" };
            profile.cf_business_processes.Add(bound);
            db.global_lfrepo_profiles.Add(profile);
            db.SaveChanges();
            var repository = new GlobalLfProfileRepository(app);
            repository.AddUserSecurity(listed.user_id, profile.profile_id, listed.username);
            repository.AddGroupSecurity(group.group_id, profile.profile_id, "clerks");
            db.SaveChanges();

            // The bound process's id lets a user who is on no list in.
            Assert.True(MayUse(other, bound.bp_id, profile.profile_id));
            Assert.True(MayUse(listed, -1, profile.profile_id));
            Assert.True(MayUse(member, -1, profile.profile_id, group.sid));
            Assert.True(MayUse(admin, -1, profile.profile_id));
            Assert.False(MayUse(other, -1, profile.profile_id));
            // No profile has an id 1000 past the real one, so even a listed user is refused.
            Assert.False(MayUse(listed, -1, profile.profile_id + 1000));
        }
    }
}
