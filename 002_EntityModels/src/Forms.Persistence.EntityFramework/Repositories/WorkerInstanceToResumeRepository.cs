using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The tasks waiting for a user (worker instances to resume), and their archive once done or withdrawn.
    /// </summary>
    public class WorkerInstanceToResumeRepository : BaseRepository<cf_bp_worker_instnc_to_resume>, IWorkerInstanceToResumeRepository
    {
        /// <summary>
        /// The context is held by the base class, and every query and save here goes through it.
        /// </summary>
        public WorkerInstanceToResumeRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>
        /// Copies the task into a new archive record and deletes the task; saves unless told not to.
        /// A save that fails on a concurrent change is tried again up to <paramref name="retryCount"/> times.
        /// </summary>
        public cf_bp_worker_instnc_to_resume_archive ArchiveAndDeleteWorkerResume(
            cf_bp_worker_instnc_to_resume resume, WorkerResumeArchiveReason reason,
            cf_user_snapshot archivedBy = null, cf_submissions submission = null, int retryCount = 0, bool commitChanges = true)
        {
            // The archive copies the task's values before the task is marked deleted. It is only
            // added to the context, so the same save that deletes the task stores it.
            var archive = ArchiveWorkerResume(resume, reason, archivedBy, submission);
            // The approver links are cleared so the task's links go with it. The archive copies no
            // approvers.
            resume.cf_bp_instance_approvers.Clear();
            Set.Remove(resume);
            if (commitChanges)
            {
                // With retryCount 0 there is a single save. With retryCount 2 there are up to
                // three, and then the last concurrency failure is rethrown.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        Save();
                        break;
                    }
                    catch (System.Data.Entity.Infrastructure.DbUpdateConcurrencyException ex)
                    {
                        if (attempt >= retryCount)
                        {
                            throw;
                        }
                        // Each conflicting entry is reloaded with the database's current values.
                        // Reload leaves a deleted entry unchanged, so it is marked deleted again
                        // and the next save still deletes it. An entry Reload leaves detached is
                        // not marked again.
                        foreach (var entry in ex.Entries)
                        {
                            var wasDeleted = entry.State == EntityState.Deleted;
                            entry.Reload();
                            if (wasDeleted && entry.State != EntityState.Detached)
                            {
                                entry.State = EntityState.Deleted;
                            }
                        }
                    }
                }
            }
            return archive;
        }

        /// <summary>Adds an archive record that copies the task, with why, when and by whom it was archived.</summary>
        public cf_bp_worker_instnc_to_resume_archive ArchiveWorkerResume(cf_bp_worker_instnc_to_resume resume, WorkerResumeArchiveReason archiveReason, cf_user_snapshot archivedBy = null, cf_submissions submission = null)
        {
            var archive = new cf_bp_worker_instnc_to_resume_archive
            {
                resume_id = resume.resume_id,
                cf_bp_worker_instances = resume.cf_bp_worker_instances,
                step_name = resume.step_name,
                status = resume.status,
                due_date = resume.due_date,
                current_priority = resume.current_priority,
                draft_id = resume.draft_id,
                owner_snapshot_id = resume.owner_snapshot_id,
                team_id = resume.team_id,
                archive_reason = (int)archiveReason,
                archived_by = archivedBy,
                archive_date = DateTime.UtcNow,
                cf_submissions = submission
            };
            Context.cf_bp_worker_instnc_to_resume_archive.Add(archive);
            return archive;
        }

        /// <summary>
        /// Finds the task; when the user may not act on it, the task is still returned and the reason
        /// comes back in <paramref name="lfException"/>. A task that does not exist (any more) throws.
        /// </summary>
        public cf_bp_worker_instnc_to_resume GetandVerifyWorkerInstanceToResume(string resumeId, int userId, out LFFormsException lfException)
        {
            lfException = null;
            var resume = Find(resumeId);
            if (resume == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.WorkerResumeNotFound, resumeId);
            }
            // A user without authority does not cause a throw. The task is still returned, and
            // callers must check lfException before acting on it.
            if (!CheckAuthority(resume, userId))
            {
                lfException = LFFormsExceptionFactory.Current.NewException(FormsErrorCode.USER_AUTHORIZATION_MANAGE_TASKS_PERMISSION);
            }
            return resume;
        }

        public IEnumerable<cf_bp_worker_instnc_to_resume> FilterWorkerResumes(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> filter, params string[] includeProperties)
        {
            IQueryable<cf_bp_worker_instnc_to_resume> query = Set;
            foreach (var include in includeProperties)
            {
                query = query.Include(include);
            }
            // The includes are applied before the filter, and ToList runs the query here.
            return query.Where(filter).ToList();
        }

        /// <summary>
        /// The user may act on the task when it is the task's owner, or, while nobody owns it, when the user is
        /// one of its approvers, directly or as an active team member that may approve.
        /// </summary>
        public bool CheckAuthority(cf_bp_worker_instnc_to_resume wr, int userId)
        {
            if (wr.task_owner_snapshot != null)
            {
                return wr.task_owner_snapshot.user_id == userId;
            }
            // && binds tighter than ||, so each side of the || is one whole test: a direct
            // approver, or an approving team member who has not left.
            return wr.cf_bp_instance_approvers.Any(a =>
                a.cf_user_snapshot != null && a.cf_user_snapshot.user_id == userId
                || a.team != null && a.team.team_member.Any(m => m.user_id == userId && m.leave_date == null && m.member_rights.HasFlag(TeamMemberRights.MayApprove)));
        }
    }
}
