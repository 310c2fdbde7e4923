using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;

namespace QuaraZo.EntityModels.Services
{
    /// <summary>
    /// Who may see and who may do a task (a worker instance waiting for a user, cf_bp_worker_instnc_to_resume), and who may
    /// see a submission through the tasks it belongs to.
    /// </summary>
    public class TaskAssignmentService
    {
        IEntityContext _appContext;

        public TaskAssignmentService(IEntityContext appContext)
        {
            _appContext = appContext;
        }

        /// <summary>
        /// Whether the user sees the task: it owns it, or nobody owns it and the user is one of its approvers, or an active
        /// member of an approving team or of the task's team.
        /// </summary>
        public bool IsTaskVisibleToUser(cf_bp_worker_instnc_to_resume task, int userId)
        {
            if (task.task_owner_snapshot != null)
            {
                return task.task_owner_snapshot.user_id == userId;
            }
            return task.cf_bp_instance_approvers.Any(a => a.cf_user_snapshot != null && a.cf_user_snapshot.user_id == userId
                    || a.team != null && IsActiveMember(a.team, userId, false))
                || task.team != null && IsActiveMember(task.team, userId, false);
        }

        /// <summary>Whether the user sees the task and may do it now (its owner, or one who may approve it while nobody owns it).</summary>
        public bool IsTaskVisibleAndUserCanPerformTask(cf_bp_worker_instnc_to_resume task, int userId)
        {
            return IsTaskVisibleToUser(task, userId) && new WorkerInstanceToResumeRepository(_appContext).CheckAuthority(task, userId);
        }

        /// <summary>
        /// Whether the task still waits (not suspended) and the user is one of those it is assigned to: its owner, one of
        /// its approvers or a member of an approving team who may approve, whether or not another user owns it now.
        /// </summary>
        public bool IsTaskAvailableAndUserCanPerformTask(cf_bp_worker_instnc_to_resume task, int userId)
        {
            if (task.status == WorkerInstanceToResumeStatus.SUSPENDED)
            {
                return false;
            }
            return task.task_owner_snapshot != null && task.task_owner_snapshot.user_id == userId
                || task.cf_bp_instance_approvers.Any(a => a.cf_user_snapshot != null && a.cf_user_snapshot.user_id == userId
                    || a.team != null && IsActiveMember(a.team, userId, true));
        }

        /// <summary>Whether the user sees the submission: it submitted it, or it sees a task the submission belongs to.</summary>
        public bool IsSubmissionVisibleToUser(cf_submissions submission, int userId)
        {
            return submission.cf_user_snapshot != null && submission.cf_user_snapshot.user_id == userId
                || _appContext.GetPersistenceContext().cf_bp_worker_instnc_to_resume.Where(t => t.last_submission_id == submission.submission_id).ToList().Any(t => IsTaskVisibleToUser(t, userId));
        }

        private static bool IsActiveMember(team team, int userId, bool mayApprove)
        {
            return team.team_member.Any(m => m.user_id == userId && m.leave_date == null
                && (!mayApprove || m.member_rights.HasFlag(TeamMemberRights.MayApprove)));
        }
    }
}
