/*
 * Builds users, a team, a process and two tasks in the test database, then checks who
 * `WorkerInstanceToResumeRepository` lets act on each task. A random tag is appended to names and
 * ids, so each test instance creates rows that don't clash with rows from earlier runs. Users
 * enter the context through their snapshots, and everything else is reached from the two added
 * tasks. A single `SaveChanges` therefore stores the whole graph before the repository is queried.
 */
using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>Who may act on a task: its owner, or while nobody owns it, its approvers (directly or through a team).</summary>
    public class WorkerResumeRepositoryTests
    {
        private readonly TestAppContext app = new TestAppContext();
        private FormsEntities Db => app.GetPersistenceContext();
        /// <summary>
        /// The first 8 hex digits of a new Guid, e.g. "3f2a9c01".
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Adds only the snapshot. The user goes in with it because the snapshot refers to it, even
        /// when the caller discards the snapshot.
        /// </summary>
        private cf_users User(string name, out cf_user_snapshot snapshot)
        {
            var user = new cf_users { username = name + tag, sid = name + tag, is_activated = 1 };
            snapshot = new cf_user_snapshot { cf_users = user, username = user.username, sid = user.sid };
            Db.cf_user_snapshot.Add(snapshot);
            return user;
        }

        [Fact]
        public void OwnerOrApproversMayActOnTheTask()
        {
            var owner = User("owner", out var ownerSnap);
            var approver = User("approver", out var approverSnap);
            var teamMate = User("mate", out _);
            var formerMate = User("former", out _);
            var tenant = new cf_tenants { name = "t" + tag, date_created = DateTime.UtcNow };
            var team = new team { name = "team" + tag, cf_tenants = tenant, date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow };
            team.team_member.Add(new team_member { cf_users = teamMate, type = 0, member_rights = TeamMemberRights.MayApprove, join_date = DateTime.UtcNow, date_updated = DateTime.UtcNow });
            // Same rights as the mate, but with a `leave_date` set. The test expects this member
            // to be refused.
            team.team_member.Add(new team_member { cf_users = formerMate, type = 0, member_rights = TeamMemberRights.MayApprove, join_date = DateTime.UtcNow, date_updated = DateTime.UtcNow, leave_date = DateTime.UtcNow });

            var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow } };
            var step = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask" };
            // The process instance belongs to the owner, which grants the owner nothing on the
            // unowned task below.
            var instance = new cf_bp_main_instances { cf_bp_processes = process, cf_user_snapshot = ownerSnap, status = 1 };
            var worker = new cf_bp_worker_instances { cf_bp_main_instances = instance, cf_bp_steps = step };
            cf_bp_worker_instnc_to_resume Task(string id) => new cf_bp_worker_instnc_to_resume { resume_id = id + tag, cf_bp_worker_instances = worker, step_name = "review", date_created = DateTime.UtcNow };
            // Has both an owner and an approver. While a task is owned, only the owner may act, so
            // the approver is refused.
            var owned = Task("owned");
            owned.task_owner_snapshot = ownerSnap;
            owned.cf_bp_instance_approvers.Add(new cf_bp_instance_approvers { cf_user_snapshot = approverSnap });
            // Has no owner, so its approvers may act: one user directly and one whole team.
            var open = Task("open");
            open.cf_bp_instance_approvers.Add(new cf_bp_instance_approvers { cf_user_snapshot = approverSnap });
            open.cf_bp_instance_approvers.Add(new cf_bp_instance_approvers { team = team });
            Db.cf_bp_worker_instnc_to_resume.Add(owned);
            Db.cf_bp_worker_instnc_to_resume.Add(open);
            Db.SaveChanges();

            var repo = new WorkerInstanceToResumeRepository(app);
            Assert.True(repo.CheckAuthority(owned, owner.user_id));
            Assert.False(repo.CheckAuthority(owned, approver.user_id));
            Assert.True(repo.CheckAuthority(open, approver.user_id));
            Assert.True(repo.CheckAuthority(open, teamMate.user_id));
            Assert.False(repo.CheckAuthority(open, formerMate.user_id));
            // The owner is neither this task's owner nor an approver, so being the instance's
            // owner is not enough.
            Assert.False(repo.CheckAuthority(open, owner.user_id));

            // When the user is refused, the task is still returned. The refusal comes back through
            // the out exception rather than being thrown.
            var found = repo.GetandVerifyWorkerInstanceToResume("owned" + tag, approver.user_id, out var refused);
            Assert.Same(owned, found);
            Assert.Equal(FormsErrorCode.USER_AUTHORIZATION_MANAGE_TASKS_PERMISSION, refused.GetErrorCode());
            // For the task's owner, no refusal is reported.
            repo.GetandVerifyWorkerInstanceToResume("owned" + tag, owner.user_id, out var none);
            Assert.Null(none);
            // An unknown id is thrown as an `LFFormsException` with `WorkerResumeNotFound`, not
            // reported through the out parameter.
            var missing = Assert.Throws<LFFormsException>(() => repo.GetandVerifyWorkerInstanceToResume("gone" + tag, owner.user_id, out _));
            Assert.Equal(FormsErrorCode.WorkerResumeNotFound, missing.GetErrorCode());
        }
    }
}
