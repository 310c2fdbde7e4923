/*
 * Exercises the forms data model against the database LFFormsEntities opens. Entities are added
 * through an EntityContext and committed, then read back in fresh contexts through QueryObject
 * with navigation filters, includes, sorting and paging, and then updated and deleted; the last
 * test goes through the user-profile hash controller under a hand-built HttpContext. Every name a
 * test writes carries its tag, so rows left by other tests or runs don't match its queries. Each
 * read opens its own context, so what it sees comes from the database rather than from entities an
 * earlier context still tracks.
 */
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Factories;
using QuaraZo.EntityModels.QueryObjects;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The data model over the forms database that LFFormsEntities opens (the stand-in, as App.config says):
    /// rows created, read through a query object with a filter over a navigation, updated and deleted.
    /// </summary>
    public class DataModelTests
    {
        /// <summary>
        /// Eight hex characters of a new Guid; xUnit makes a new instance for each test, so each
        /// test gets its own tag.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The team's current members: the filter drops any member with a leave_date, and team and
        /// cf_users are included so callers can read them after the context is disposed.
        /// </summary>
        private static team_member[] Members(string teamName)
        {
            using (var db = new LFFormsEntities())
            using (var app = new EntityContext(db))
            {
                return new QueryObject<team_member>()
                    .DoQuery(m => m.team.name == teamName && m.leave_date == null, new[] { "team", "cf_users" }, app)
                    .ToArray();
            }
        }

        [Fact]
        public void RowsAreCreatedReadThroughANavigationUpdatedAndDeleted()
        {
            using (var db = new LFFormsEntities())
            using (var app = new EntityContext(db))
            {
                var now = DateTime.UtcNow;
                var tenant = new cf_tenants { name = "tenant " + tag };
                var user = new cf_users { username = "manager" + tag, sid = "S-" + tag, is_activated = 1 };
                var team = new team { name = "team " + tag, cf_tenants = tenant, date_created = now, date_updated = now };
                // The factory's Manager template supplies the member's rights; the reads below
                // expect Manager member rights and the AssignTask admin right from it.
                var member = new TeamMemberFactory().Instance.CreateTemplateByType(DefaultTeamMemberTypes.Manager);
                member.team = team;
                member.cf_users = user;
                member.join_date = now;
                member.date_updated = now;
                // Only the member is added; Entity Framework adds the new team, tenant and user it
                // references along with it, and the commit gives the member a nonzero key.
                app.GetPersistenceContext().team_member.Add(member);
                app.Commit();
                Assert.NotEqual(0, member.id);
            }

            var read = Members("team " + tag).Single();
            Assert.Equal("manager" + tag, read.cf_users.username);
            Assert.Equal(TeamMemberRights.Manager, read.member_rights);
            Assert.True(read.admin_rights.HasFlag(TeamAdminRights.AssignTask));
            Assert.Empty(Members("team of nobody " + tag));

            using (var db = new LFFormsEntities())
            using (var app = new EntityContext(db))
            {
                var member = db.team_member.Single(m => m.id == read.id);
                // Both changes are committed together: the leave date drops the member from
                // Members, and the cleared rights are checked again from a new context below.
                member.admin_rights = TeamAdminRights.None;
                member.leave_date = DateTime.UtcNow;
                app.Commit();
            }
            Assert.Empty(Members("team " + tag));

            using (var db = new LFFormsEntities())
            using (var app = new EntityContext(db))
            {
                var member = db.team_member.Single(m => m.id == read.id);
                Assert.Equal(TeamAdminRights.None, member.admin_rights);
                db.team_member.Remove(member);
                app.Commit();
                Assert.False(db.team_member.Any(m => m.id == read.id));
                // Removing the member leaves its team in place.
                Assert.True(db.team.Any(t => t.name == "team " + tag));
            }
        }
            [Fact]
        public void APageOfRowsIsReadSortedThroughTheQueryObject()
        {
            var start = new DateTime(2020, 1, 1);
            using (var db = new LFFormsEntities())
            using (var app = new EntityContext(db))
            {
                var team = new team { name = "paged " + tag, cf_tenants = new cf_tenants { name = "tenant " + tag }, date_created = start, date_updated = start };
                for (int day = 0; day < 5; day++)
                {
                    var user = new cf_users { username = "user" + day + tag, sid = "S-" + day + tag, is_activated = 1 };
                    db.team_member.Add(new team_member { team = team, cf_users = user, join_date = start.AddDays(day), date_updated = start });
                }
                app.Commit();
            }

            using (var db = new LFFormsEntities())
            using (var app = new EntityContext(db))
            {
                // The two numbers act as the page's size and the rows skipped before it:
                // descending by join date the rows run user4 to user0, so skipping two and taking
                // two gives user2 and user1.
                var page = new QueryObject<team_member>()
                    .DoQuery(m => m.team.name == "paged " + tag, m => m.join_date, SortDirection.DESC, 2, 2, new[] { "cf_users" }, app)
                    .Select(m => m.cf_users.username)
                    .ToArray();
                Assert.Equal(new[] { "user2" + tag, "user1" + tag }, page);
                // without a sort, the page is taken in the order the rows were added (their key)
                var unsorted = new QueryObject<team_member>()
                    .DoQuery<DateTime>(m => m.team.name == "paged " + tag, null, SortDirection.DESC, 2, 1, new[] { "cf_users" }, app)
                    .Select(m => m.cf_users.username)
                    .ToArray();
                // In key order user0 to user4, skipping one and taking two gives user1 and user2.
                Assert.Equal(new[] { "user1" + tag, "user2" + tag }, unsorted);
            }
        }

        [Fact]
        public void APageHashIsKeptInTheSignedInUsersProfileThroughTheController()
        {
            string sid = "S-hash-" + tag;
            // Each call makes a new controller under a new HttpContext signed in with the same
            // sid, as a new request would.
            E_Forms.WebApi.Version1.Controllers.UserProfile.UserProfileHashController Signed()
            {
                var http = new HttpContext(new HttpRequest("", "http://localhost/webapi/userprofile/hash", ""), new HttpResponse(new StringWriter()))
                {
                    User = new GenericPrincipal(new QuaraZo.CommonUtils.ObnevioIdentity("user" + tag, "auth" + tag, sid), new string[0])
                };
                // The request's context opens its database while no request is current: outside a hosted application
                // Mono's web configuration cannot answer the settings Entity Framework reads when a context opens.
                HttpContext.Current = http;
                var app = E_Forms.Infrastructure.FormsAppContext.Current;
                HttpContext.Current = null;
                // Loading the profiles makes the context open its database now, while no request
                // is current.
                app.GetPersistenceContext().cf_user_profile.Load();
                HttpContext.Current = http;
                return new E_Forms.WebApi.Version1.Controllers.UserProfile.UserProfileHashController();
            }
            var page = new E_Forms.WebApi.Version1.Controllers.UserProfile.HashParams { PageName = "inbox", Hash = "#sort=date" };
            try
            {
                Assert.Null(Signed().GetHash(page));
                Assert.Equal(0, Signed().PostHash(page));
                // Frees the request context the post used, so the next read goes through a new
                // one.
                E_Forms.Infrastructure.FormsAppContext.FreeRequestContext();

                Assert.Equal("#sort=date", Signed().GetHash(page));
                Assert.Null(Signed().GetHash(new E_Forms.WebApi.Version1.Controllers.UserProfile.HashParams { PageName = "manage" }));
                HttpContext.Current = null;
                using (var db = new LFFormsEntities())
                {
                    // The post kept exactly one profile row for the user.
                    Assert.Equal(1, db.cf_user_profile.Count(p => p.sid == sid));
                }
            }
            finally
            {
                // Clears the request context and the current HttpContext even when an assertion
                // fails, so later tests start without this user.
                E_Forms.Infrastructure.FormsAppContext.FreeRequestContext();
                HttpContext.Current = null;
            }
        }
    }
}
