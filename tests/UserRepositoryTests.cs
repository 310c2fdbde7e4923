using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>Accounts by kind (named users, participants) and the profile settings kept by sid.</summary>
    public class UserRepositoryTests
    {
        private readonly TestAppContext app = new TestAppContext();
        private FormsEntities Db => app.GetPersistenceContext();
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        private cf_users User(string name, int kind, bool active = true)
        {
            var user = new cf_users { username = name + tag, sid = name + tag, is_domainaccount = kind, is_activated = active ? 1 : 0 };
            Db.cf_users.Add(user);
            return user;
        }

        [Fact]
        public void ParticipantsAndNamedUsersAreToldApart()
        {
            var named = User("named", 0);
            var participant = User("participant", 3);
            var inactive = User("inactive", 3, active: false);
            Db.SaveChanges();
            var repo = new UserRepository(app);

            Assert.True(repo.IsParticipantUser(participant.sid));
            Assert.False(repo.IsParticipantUser(named.sid));
            Assert.True(repo.ActiveParticipantIsExisted(participant.username));
            Assert.False(repo.ActiveParticipantIsExisted(participant.username, participant.user_id));
            Assert.False(repo.ActiveParticipantIsExisted(inactive.username));
            var namedIds = repo.GetAllNamedUsers().Select(u => u.user_id).ToList();
            Assert.Contains(named.user_id, namedIds);
            Assert.DoesNotContain(participant.user_id, namedIds);
            Assert.Equal(named.user_id, repo.GetActiveUserByName(named.username).user_id);
            Assert.Null(repo.GetActiveUserByName(inactive.username));
        }

        [Fact]
        public void ProfileSettingsAreKeptBySid()
        {
            var repo = new UserRepository(app);
            var sid = "profile" + tag;
            Assert.Equal(repo.GetServerTimeZone(), repo.TryGetTimeZoneBySID(sid)); // the sign-in sets one not chosen yet

            repo.AddTimeZoneBySID(sid, "UTC");
            repo.SetHash(sid, "inbox", "#/tasks");
            repo.SetHash(sid, "reports", "#/mine");
            Db.SaveChanges();

            var fresh = new UserRepository(new TestAppContext());
            Assert.Equal("UTC", fresh.TryGetTimeZoneBySID(sid));
            Assert.Equal("#/tasks", fresh.GetHash(sid, "inbox"));
            Assert.Equal("#/mine", fresh.GetHash(sid, "reports"));
            Assert.Null(fresh.GetHash(sid, "monitor"));
        }
    }
}
