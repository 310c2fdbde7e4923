/*
 * Exercises participant synchronisation against the directory server configured as lfds.test,
 * along two paths. The syncer path adds or updates users from a directory group's members. The
 * routing engine path makes a local group's membership match the directory's. Each test writes and
 * commits the options first because the sync code reads server, database and, in the second test,
 * credentials from them. The second test polls the engine's status, since it can still be
 * InProgress after SyncGroupMembers returns.
 */
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils.LFDSSync;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The routing engine's participant sync with the directory server (through the LFDS stand-in's "lfds.test").</summary>
    public class LfdsParticipantSyncTests
    {
        [Fact]
        public void TheGroupsMembersBecomeActiveParticipants()
        {
            using (var context = new TestAppContext())
            using (var options = new OptionRepository(context))
            {
                options.SetFormsOptions(OptionKeys.LFDSServer, "lfds.test");
                options.SetFormsOptions(OptionKeys.LFDSDb, "Directory");
                // Bob is already a user, with his old e-mail address.
                context.GetPersistenceContext().cf_users.Add(new cf_users { sid = "S-LFDS-2", username = "bob", email = "bob@example.test", is_domainaccount = 3, is_activated = 1 });
                context.Commit();
            }

            LFDSParticipantSyncer syncer = LFDSParticipantSyncer.Current;
            // ServiceStart runs before any sync, and a wrong password must make
            // verifyAuthentification return LOGIN_FAIL.
            syncer.ServiceStart(new object[0]);
            Assert.Equal(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.LOGIN_FAIL, syncer.verifyAuthentification("lfdsadmin", "wrong", "S-LFDS-G1"));
            syncer.LFDSParticipantSync("lfdsadmin", "secret", "S-LFDS-G1");

            LFDSUserSyncReport report = syncer.GetLFDSSyncReport();
            Assert.Equal(LFDSSyncStatus.Completed, report.Status);
            // Total, Added and Updated: the group has two members, one new and one already a user,
            // which gives 2, 1, 1.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { report.Total, report.Added, report.Updated });
            using (var context = new TestAppContext())
            {
                // Users are matched by lfds_sid, which the existing user only has after the sync.
                // They are ordered by sid, so index 1 is the pre-existing user.
                var users = context.GetPersistenceContext().cf_users.Where(u => u.lfds_sid.StartsWith("S-LFDS-")).OrderBy(u => u.sid).ToList();
                Assert.Equal(new[] { "ann", "bob" }, users.Select(u => u.username));
                // The e-mail address read from the directory replaced the old one stored before
                // the sync.
                Assert.Equal("bob.new@example.test", users[1].email);
                Assert.True(users.All(u => u.IsParticipantUser() && u.is_activated == 1));
            }
        }

        [Fact]
        public void AGroupsMembersAreReadAgainFromTheDirectory()
        {
            cf_usergroups group;
            using (var context = new TestAppContext())
            using (var options = new OptionRepository(context))
            {
                options.SetFormsOptions(OptionKeys.LFDSServer, "lfds.test");
                options.SetFormsOptions(OptionKeys.LFDSDb, "Directory");
                options.SetFormsOptions(OptionKeys.LFDSUserName, "lfdsadmin");
                // The password option holds the output of LFEncryptionProvider.Encrypt. Unlike the
                // first test, the sync call below takes no credentials, so they are set here as
                // options.
                options.SetFormsOptions(OptionKeys.LFDSPassword, QuaraZo.CommonUtils.LFEncryptionProvider.Encrypt("secret"));
                var db = context.GetPersistenceContext();
                var carl = db.cf_users.Add(new cf_users { sid = "S-LFDS-3", username = "carl", is_activated = 1 });
                // A user with this sid may already exist in the database, so it is added only when
                // absent, avoiding a duplicate sid.
                if (!db.cf_users.Any(u => u.sid == "S-LFDS-1"))
                {
                    db.cf_users.Add(new cf_users { sid = "S-LFDS-1", username = "ann", is_activated = 1 });
                }
                group = db.cf_usergroups.Add(new cf_usergroups { sid = "S-LFDS-G1", full_group_name = "Forms participants", is_activated = 1 });
                // The group starts with a member the directory's group lacks, so the
                // DoesNotContain assertion shows the sync drops local-only members.
                group.cf_users.Add(carl);
                context.Commit();
            }

            var service = new RoutingEngineService();
            service.SyncGroupMembers(new[] { "S-LFDS-G1" });
            // Polls up to 100 times at 100 ms, about ten seconds in all, while the status is
            // InProgress. The Completed assertion then fails if the sync is still running or ended
            // in another state.
            for (int i = 0; i < 100 && service.GetSyncStatus() == FormsModel.SharedContracts.UserSyncStatus.InProgress; i++)
            {
                System.Threading.Thread.Sleep(100);
            }

            Assert.Equal(FormsModel.SharedContracts.UserSyncStatus.Completed, service.GetSyncStatus());
            using (var context = new TestAppContext())
            {
                var members = context.GetPersistenceContext().cf_usergroups.Where(g => g.group_id == group.group_id).SelectMany(g => g.cf_users).Select(u => u.sid).ToList();
                Assert.Contains("S-LFDS-1", members);
                Assert.DoesNotContain("S-LFDS-3", members);
            }
        }
    }
}
