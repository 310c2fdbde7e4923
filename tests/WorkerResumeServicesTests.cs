using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>The task (worker resume) query service over the stand-in database: a task, the owner's task list, and the refusals.</summary>
    public class WorkerResumeServicesTests : ProcessQueryServicesTestBase
    {
        private cf_bp_worker_instnc_to_resume Task(cf_bp_worker_instances worker, string name, cf_users owner, byte priority)
        {
            var task = new cf_bp_worker_instnc_to_resume
            {
                resume_id = name + tag, cf_bp_worker_instances = worker, step_name = name, current_priority = priority,
                task_owner_snapshot = Snapshot(owner), date_created = DateTime.UtcNow
            };
            app.GetPersistenceContext().cf_bp_worker_instnc_to_resume.Add(task);
            return task;
        }

        [Fact]
        public void OwnerGetsTheTaskAndTheListOfItsTasks()
        {
            var owner = User("owner", "user", "u");
            var colleague = User("colleague", "user", "u");
            var worker = Instance(owner);
            // Priorities 3, 1, 2 differ from name order, so the list below must follow the
            // requested sort, not priority.
            Task(worker, "approve", owner, 3);
            Task(worker, "check", owner, 1);
            Task(worker, "other", colleague, 2);
            app.GetPersistenceContext().SaveChanges();
            app.UserRepository.AddTimeZoneBySID(owner.sid, "UTC");
            var ctx = SignIn(owner);

            // DueDate stays null because the task was created without one.
            var dc = new WorkerResumeServices(ctx, "all", "resumeId,stepName,priority,owner,workerInstance", "", "all", "instanceId", "none", "").Get(ctx, "approve" + tag);
            Assert.Equal("approve" + tag, dc.ResumeId);
            Assert.Equal("approve", dc.StepName);
            Assert.Equal(3, dc.Priority);
            Assert.Equal(owner.sid, dc.Owner.Sid);
            Assert.Null(dc.DueDate);
            Assert.Equal(worker.instance_id, dc.workerInstance.InstanceId);

            // filterByTaskOwner "self" keeps only the signed-in owner's tasks, so the colleague's
            // "other" is left out and the total is 2; "stepname_asc" puts "approve" before
            // "check".
            var mine = new WorkerResumeServices(ctx, "all", "resumeId,stepName", "", "none", "", "none", "", filterByTaskOwner: "self")
                .Get(ctx, 10, 0, "stepname_asc", "", "", "", "order " + tag, "", "", "", "", "", false, "");
            Assert.Equal(new[] { "approve", "check" }, mine.WorkerResumeDCList.Select(t => t.StepName).ToArray());
            Assert.Equal(2, mine.TotalCount);
        }

        [Fact]
        public void UnknownArchivedAndForeignTasksAreRefused()
        {
            var owner = User("owner", "user", "u");
            var stranger = User("stranger", "user", "u");
            var worker = Instance(owner);
            var done = Task(worker, "done", owner, 0);
            Task(worker, "open", owner, 0);
            app.GetPersistenceContext().SaveChanges();
            var submission = new cf_form_submissions { cf_user_snapshot = Snapshot(owner), cf_bp_main_instances = worker.cf_bp_main_instances, status = 1, date_created = DateTime.UtcNow, unique_id = Guid.NewGuid() };
            // The task is archived and then removed, so it exists only in the archive; Get must
            // report it as completed, not as not found.
            new WorkerInstanceToResumeRepository(app).ArchiveWorkerResume(done, default(WorkerResumeArchiveReason), Snapshot(owner), submission);
            app.GetPersistenceContext().cf_bp_worker_instnc_to_resume.Remove(done);
            app.GetPersistenceContext().SaveChanges();

            var ctx = SignIn(stranger);
            var services = new WorkerResumeServices(ctx, "all", "resumeId", "", "none", "", "none", "");
            // A stranger is refused a live task for a missing right, an archived one as completed,
            // and an unknown id as not found.
            Assert.Equal(FormsErrorCode.UserMissingRequiredRight, Assert.Throws<LFFormsException>(() => services.Get(ctx, "open" + tag)).GetErrorCode());
            Assert.Equal(FormsErrorCode.ErrorCode_TaskIsCompleted, Assert.Throws<LFFormsException>(() => services.Get(ctx, "done" + tag)).GetErrorCode());
            Assert.Equal(FormsErrorCode.WorkerResumeNotFound, Assert.Throws<LFFormsException>(() => services.Get(ctx, "gone" + tag)).GetErrorCode());
        }
    }
}
