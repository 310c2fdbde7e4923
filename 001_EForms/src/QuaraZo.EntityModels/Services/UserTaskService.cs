using System;
using System.Collections.Generic;
using System.Linq;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.SharedServices.DataTransfer;

namespace QuaraZo.EntityModels.Services
{
    /// <summary>
    /// Changes the tasks (cf_bp_worker_instnc_to_resume) of their participants: claiming and releasing them, handing them
    /// to others, their priority and due date, the names of drafts. The callers check the rights; each change is saved.
    /// </summary>
    public class UserTaskService
    {
        private readonly IEntityContext _AppContext;

        public UserTaskService(IEntityContext appContext)
        {
            _AppContext = appContext;
        }

        /// <summary>The task becomes <paramref name="user"/>'s (under review), taken from <paramref name="teamClaim"/> when given.</summary>
        public void ClaimTask(cf_bp_worker_instnc_to_resume wr, cf_users user, team teamClaim, string comment = null)
        {
            wr.task_owner_snapshot = user.GetLatestSnapshot();
            wr.status = WorkerInstanceToResumeStatus.UNDER_REVIEW;
            if (teamClaim != null)
            {
                wr.team = teamClaim;
            }
            _AppContext.Commit();
        }

        /// <summary>The task is nobody's again: its approvers may claim it.</summary>
        public void ReleaseTask(cf_bp_worker_instnc_to_resume wr, cf_users user, string comment = null)
        {
            wr.task_owner_snapshot = null;
            wr.status = WorkerInstanceToResumeStatus.ASSIGNED;
            _AppContext.Commit();
        }

        /// <summary>
        /// The task goes to <paramref name="approvers"/> instead of its approvers: to the one user given alone as its owner,
        /// else unclaimed to them all; its team is the approvers' team. Without <paramref name="keepDraft"/> it keeps no draft.
        /// </summary>
        public void ReassignTask(cf_bp_worker_instnc_to_resume wr, List<cf_bp_instance_approvers> approvers, cf_users currentUser, bool keepDraft, string comment = "")
        {
            var db = _AppContext.GetPersistenceContext();
            foreach (var old in wr.cf_bp_instance_approvers.ToList())
            {
                wr.cf_bp_instance_approvers.Remove(old);
                db.cf_bp_instance_approvers.Remove(old);
            }
            foreach (var approver in approvers)
            {
                wr.cf_bp_instance_approvers.Add(approver);
            }
            var personal = approvers.Where(a => a.cf_user_snapshot != null).ToList();
            bool single = personal.Count == 1 && approvers.Count == 1;
            wr.task_owner_snapshot = single ? personal[0].cf_user_snapshot : null;
            wr.status = single ? WorkerInstanceToResumeStatus.UNDER_REVIEW : WorkerInstanceToResumeStatus.ASSIGNED;
            wr.team = approvers.Select(a => a.team).FirstOrDefault(t => t != null);
            wr.assign_date = DateTime.UtcNow;
            if (!keepDraft)
            {
                wr.draft_id = null;
            }
            _AppContext.Commit();
        }

        /// <summary>Changes the task's priority or due date.</summary>
        public void DEPRICATED_ChangeTaskAttr(cf_bp_worker_instnc_to_resume wr, cf_users currentUser, TaskActionType type, TaskActionParams actParams)
        {
            Change(wr, type, actParams);
            _AppContext.Commit();
        }

        /// <summary>
        /// Changes the priority or due date of each task of <paramref name="resumeIds"/>; with <paramref name="doNotification"/>
        /// the owners of the tasks (other than <paramref name="currentUser"/>) are mailed the change. Each task's outcome: null
        /// when it was changed, else why not.
        /// </summary>
        public List<KeyValuePair<string, Exception>> ChangeTaskAttribute(IEnumerable<string> resumeIds, cf_users currentUser, TaskActionType type, TaskActionParams actParams, bool doNotification)
        {
            var results = new List<KeyValuePair<string, Exception>>();
            var db = _AppContext.GetPersistenceContext();
            foreach (string resumeId in resumeIds)
            {
                try
                {
                    cf_bp_worker_instnc_to_resume wr = db.cf_bp_worker_instnc_to_resume.FirstOrDefault(r => r.resume_id == resumeId);
                    if (wr == null)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NON_EXISTING_WORKER_RESUME_ID, resumeId);
                    }
                    Change(wr, type, actParams);
                    _AppContext.Commit();
                    if (doNotification && wr.task_owner_snapshot != null && wr.task_owner_snapshot.user_id != currentUser.user_id)
                    {
                        NotifyOwner(wr, type);
                    }
                    results.Add(new KeyValuePair<string, Exception>(resumeId, null));
                }
                catch (Exception e)
                {
                    results.Add(new KeyValuePair<string, Exception>(resumeId, e));
                }
            }
            return results;
        }

        /// <summary>Names the drafts <paramref name="submissionIds"/> <paramref name="draftName"/>. Each draft's outcome: null when renamed, else why not.</summary>
        public List<KeyValuePair<int, Exception>> ChangeDraftName(List<int> submissionIds, string draftName)
        {
            var results = new List<KeyValuePair<int, Exception>>();
            var drafts = _AppContext.GetPersistenceContext().cf_form_submissions.Where(s => submissionIds.Contains(s.submission_id)).ToList();
            foreach (int submissionId in submissionIds)
            {
                cf_form_submissions draft = drafts.FirstOrDefault(s => s.submission_id == submissionId);
                if (draft == null || !draft.IsDraft)
                {
                    results.Add(new KeyValuePair<int, Exception>(submissionId, LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NON_EXISTING_SUBMISSION_ID)));
                    continue;
                }
                draft.draft_name = draftName;
                results.Add(new KeyValuePair<int, Exception>(submissionId, null));
            }
            _AppContext.Commit();
            return results;
        }

        private static void Change(cf_bp_worker_instnc_to_resume wr, TaskActionType type, TaskActionParams actParams)
        {
            if (type == TaskActionType.ChangePriority)
            {
                wr.current_priority = actParams.priority;
            }
            else
            {
                wr.due_date = actParams.dueDate;
            }
        }

        private void NotifyOwner(cf_bp_worker_instnc_to_resume wr, TaskActionType type)
        {
            cf_settings settings = cf_settings.GetEmailConfig(_AppContext);
            if (settings == null || string.IsNullOrEmpty(wr.task_owner_snapshot.email))
            {
                return;
            }
            EmailMessage message = EmailParam.GetEmailMessage(settings.setting);
            message.EmailRecipients = new[] { wr.task_owner_snapshot.email };
            string label = type == TaskActionType.ChangePriority ? Resources.STR_PRIORITY : Resources.STR_DUE_DATE;
            string value = type == TaskActionType.ChangePriority ? wr.current_priority.ToString()
                : wr.due_date.HasValue ? wr.due_date.Value.ToString("u") : Resources.STR_NO_PRIORITY;
            message.EmailTitle = wr.step_name + ": " + label;
            message.EmailContent = wr.step_name + "<br>" + label + ": " + value;
            EmailDeliverFactory.Current.DeliverEmailAsync(_AppContext, message);
        }
    }
}
