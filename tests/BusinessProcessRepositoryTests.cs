/*
 * Exercises BusinessProcessRepository against a test context. It covers name suggestions and name
 * validity within a tenant, deletion that records the deleter and removes start timers, and
 * favorites kept per SID. A random tag keeps these names apart from existing rows. Changes are
 * saved explicitly after the repository calls and before they are read back.
 */
using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>Business process names within a tenant, deleting a process with the deleter recorded, favorites.</summary>
    public class BusinessProcessRepositoryTests
    {
        private readonly TestAppContext app = new TestAppContext();
        private FormsEntities Db => app.GetPersistenceContext();
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Creates a user together with its snapshot row and saves both at once. The deletion test
        /// later compares the stored status_updater_snapshot's user_id against this user.
        /// </summary>
        private cf_users User(string name)
        {
            var user = new cf_users { username = name + tag, sid = name + tag, is_activated = 1 };
            Db.cf_user_snapshot.Add(new cf_user_snapshot { cf_users = user, username = user.username, sid = user.sid });
            Db.SaveChanges();
            return user;
        }

        [Fact]
        public void NamesAreUniqueWithinTheTenantAmongProcessesNotDeleted()
        {
            var creator = User("creator");
            var repo = new BusinessProcessRepository(app);
            // The same name in tenant 2 does not count against tenant 1.
            var first = repo.Create("Leave" + tag, "", creator, false, tenantId: 1);
            repo.Create("Leave" + tag, "", creator, false, tenantId: 2);
            // With Leave and Leave (2) taken in tenant 1, the next suggestion there is Leave (3).
            var gone = repo.Create("Leave" + tag + " (2)", "", creator, false, tenantId: 1);
            Db.SaveChanges();

            Assert.Equal("Leave" + tag + " (3)", repo.GetNextValidName("Leave" + tag, 1));
            // A process may not take a name that another live process of its tenant uses, but
            // keeping its own name is valid.
            Assert.False(repo.isValidNewName(gone.bp_id, "Leave" + tag));
            Assert.True(repo.isValidNewName(first.bp_id, "Leave" + tag));

            // Once (2) is deleted its name is free again, so tenant 1 is offered (2). Tenant 2
            // holds only the plain name and is offered (2) as well.
            repo.DeleteProcess(gone, creator);
            Db.SaveChanges();
            Assert.Equal("Leave" + tag + " (2)", repo.GetNextValidName("Leave" + tag, 1));
            Assert.Equal("Leave" + tag + " (2)", repo.GetNextValidName("Leave" + tag, 2));
        }

        [Fact]
        public void DeletingAProcessRecordsTheDeleterAndDropsItsStartTimers()
        {
            var owner = User("owner");
            var deleter = User("deleter");
            var repo = new BusinessProcessRepository(app);
            var bp = repo.Create("Travel" + tag, "", owner, true);
            var main = repo.Create(bp, "main", owner.username, true, 0);
            Db.SaveChanges();
            // A start timer with main_instance_id 0 is attached to the main process and is
            // expected to disappear with the deletion.
            Db.cf_timers.Add(new cf_timers { process_id = main.process_id, main_instance_id = 0, trigger_type = "start" });
            Db.SaveChanges();
            Assert.True(repo.ExistValidBusinessProcess(bp.bp_id));

            repo.DeleteProcess(bp, deleter);
            Db.SaveChanges();

            Assert.False(repo.ExistValidBusinessProcess(bp.bp_id));
            Assert.False(repo.ExistValidBusinessProcessByProcessId(main.process_id));
            Assert.DoesNotContain(bp.bp_id, repo.GetAllNoDeleteBPIdList());
            // A repository on a fresh context reads the stored row, so the deleter's snapshot is
            // checked as saved.
            var stored = new BusinessProcessRepository(new TestAppContext()).Find(bp.bp_id);
            Assert.Equal(deleter.user_id, stored.status_updater_snapshot.user_id);
            Assert.False(Db.cf_timers.Any(t => t.process_id == main.process_id));
        }

        [Fact]
        public void FavoritesAreAddedAndRemoved()
        {
            var repo = new BusinessProcessRepository(app);
            var sid = "fav" + tag;
            // Ids are passed as strings and read back as integers. The test sorts them because it
            // does not rely on their order.
            repo.UpdataFavStatus(sid, "7", ActionForFavoriteStatus.ADD);
            repo.UpdataFavStatus(sid, "9", ActionForFavoriteStatus.ADD);
            Db.SaveChanges();
            Assert.Equal(new[] { 7, 9 }, repo.GetFavList(sid).OrderBy(i => i));

            // Deleting 7 should leave only 9.
            repo.UpdataFavStatus(sid, "7", ActionForFavoriteStatus.DELETE);
            Db.SaveChanges();
            Assert.Equal(new[] { 9 }, repo.GetFavList(sid));
        }
    }
}
