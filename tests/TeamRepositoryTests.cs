/*
 * Tests TeamRepository against a tenant created for each test instance. Helpers create users with
 * their snapshot rows, unsaved teams and memberships, and each test saves them before calling the
 * repository. The tests cover AllTeamsBelong under each listing mode, name lookups before and
 * after DeleteTeam, and DeleteTeamMember.
 */
using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Xunit;

namespace Tests
{
    /// <summary>The team repository over the stand-in database: listing by mode, names in use, deletes.</summary>
    public class TeamRepositoryTests
    {
        private readonly TestAppContext app = new TestAppContext();
        /// <summary>
        /// Eight hex characters of a new GUID. It is appended to every user and team name, so
        /// lookups by name match only this instance's rows.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly cf_tenants tenant;

        public TeamRepositoryTests()
        {
            tenant = new cf_tenants { name = "tenant " + tag, date_created = DateTime.UtcNow };
            // The tenant is only added here. The next SaveChanges on this context stores it
            // together with the first user.
            app.GetPersistenceContext().cf_tenants.Add(tenant);
        }

        private cf_users User(string name)
        {
            // The user is saved on its own first, so user_id is assigned before the snapshot row
            // copies it.
            var user = new cf_users { username = name + tag, sid = name + tag, is_activated = 1 };
            var db = app.GetPersistenceContext();
            db.cf_users.Add(user);
            db.SaveChanges();
            // The delete tests read the acting user back through cf_updated_by_usersnapshot, which
            // needs this row to exist for the user id.
            db.cf_user_snapshot.Add(new cf_user_snapshot { user_id = user.user_id, username = user.username, sid = user.sid });
            db.SaveChanges();
            return user;
        }

        /// <summary>
        /// Not saved here, so callers can add memberships with Join before their own SaveChanges.
        /// </summary>
        private team Team(string name, bool deleted = false)
        {
            var t = new team { name = name + tag, tenant_id = tenant.tenant_id, cf_tenants = tenant, is_deleted = deleted, date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow };
            app.GetPersistenceContext().team.Add(t);
            return t;
        }

        /// <summary>
        /// A null leave_date marks a current member. With left set, the membership is stored
        /// already ended.
        /// </summary>
        private static void Join(team t, cf_users user, TeamAdminRights admin, TeamMemberRights member, bool left = false)
        {
            t.team_member.Add(new team_member
            {
                cf_users = user, user_id = user.user_id, user_group_id = user.user_id, type = 0,
                admin_rights = admin, member_rights = member, join_date = DateTime.UtcNow, date_updated = DateTime.UtcNow,
                leave_date = left ? DateTime.UtcNow : (DateTime?)null
            });
        }

        [Fact]
        public void ListsTheTeamsOfAUserByMode()
        {
            // There are four teams. led has admin rights only, joined has member rights only, left
            // has both but an ended membership, and gone has both but is deleted. Only led and
            // joined may ever be listed.
            var user = User("lister");
            var led = Team("led"); Join(led, user, TeamAdminRights.Administrator, TeamMemberRights.None);
            var joined = Team("joined"); Join(joined, user, TeamAdminRights.None, TeamMemberRights.PerformTask);
            var left = Team("left"); Join(left, user, TeamAdminRights.Administrator, TeamMemberRights.PerformTask, left: true);
            var gone = Team("gone", deleted: true); Join(gone, user, TeamAdminRights.Administrator, TeamMemberRights.PerformTask);
            app.GetPersistenceContext().SaveChanges();

            var repo = new TeamRepository(app);
            // Names are sorted, so the assertions don't depend on the order the repository
            // returns.
            string[] Names(TeamListingMode mode) => repo.AllTeamsBelong(user.user_id, 0, mode).Select(t => t.name).OrderBy(n => n).ToArray();

            Assert.Equal(new[] { "led" + tag }, Names(TeamListingMode.ADMIN));
            Assert.Equal(new[] { "joined" + tag }, Names(TeamListingMode.MEMBER));
            Assert.Equal(new[] { "joined" + tag, "led" + tag }, Names(TeamListingMode.ALL));
            Assert.Empty(Names(TeamListingMode.NONE));
            // With 1 as the second argument, the same user gets no teams even in ALL mode.
            Assert.Empty(repo.AllTeamsBelong(user.user_id, 1, TeamListingMode.ALL));
        }

        [Fact]
        public void NameOfADeletedTeamIsFreeAgain()
        {
            var user = User("deleter");
            var t = Team("sales");
            app.GetPersistenceContext().SaveChanges();
            var repo = new TeamRepository(app);

            Assert.True(repo.IsTeamNameUsed("sales" + tag));
            Assert.False(repo.IsTeamNameUsed("support" + tag));
            Assert.Equal(t.id, repo.GetFirstTeamByName("sales" + tag).id);

            // After this, the name counts as unused and GetFirstTeamByName returns null, although
            // the row still exists.
            repo.DeleteTeam(t.id, user);
            app.GetPersistenceContext().SaveChanges();

            Assert.False(repo.IsTeamNameUsed("sales" + tag));
            Assert.Null(repo.GetFirstTeamByName("sales" + tag));
            // A separate context reads the stored row rather than the tracked entity. This shows
            // is_deleted and the deleting user were saved.
            using (var fresh = StandInDatabase.Context())
            {
                var stored = fresh.team.Single(x => x.id == t.id);
                Assert.True(stored.is_deleted);
                Assert.Equal(user.user_id, stored.cf_updated_by_usersnapshot.user_id);
            }
        }

        [Fact]
        public void RemovedMemberLeavesTheTeamWithTheRemoverRecorded()
        {
            var member = User("member");
            var remover = User("remover");
            var t = Team("crew"); Join(t, member, TeamAdminRights.None, TeamMemberRights.PerformTask);
            app.GetPersistenceContext().SaveChanges();
            var repo = new TeamRepository(app);
            var membership = t.team_member.Single();

            // The membership entity stays and gets a leave_date. After that, the user belongs to
            // no team and the team lists no user-type members.
            repo.DeleteTeamMember(membership, remover);
            app.GetPersistenceContext().SaveChanges();

            Assert.NotNull(membership.leave_date);
            Assert.Equal(remover.user_id, membership.cf_updated_by_usersnapshot.user_id);
            Assert.Empty(repo.AllTeamsBelong(member.user_id, 0, TeamListingMode.ALL));
            Assert.Empty(repo.GetUserTypeTeamMembers(new[] { t.id }.ToList()));
        }
    }
}
