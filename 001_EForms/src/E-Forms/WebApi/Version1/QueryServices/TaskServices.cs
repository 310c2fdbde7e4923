/*
 * Handles edits to user tasks, each held as a worker resume: claim, release, reassign, priority
 * and due-date changes, draft renames, resent notifications, visibility checks and direct
 * approval. Single-task methods load one worker resume with the navigations they need, resolve the
 * acting user, check process-admin, team or owner rights, and then hand the state change to
 * UserTaskService. Bulk methods load all records in one filtered query and validate each id in its
 * own try/catch. They pass the ids that passed to one service call and rebuild a
 * BulkActionResultDCList in input order from local errors, no-op duplicates and the pairs the
 * service returns. A worker resume that cannot be found is turned into an error code taken from
 * its archive record when one exists.
 */
using FormsModel.DomainServices;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using QuaraZo.Routing;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using WebCommonCtrls;
using E_Forms.WebApi.Version1.Controllers;
using E_Forms.Infrastructure;
using E_Forms.Classes;
using System.Threading.Tasks;
using System.IdentityModel;
using QuaraZo.SharedServices;
using Forms.Auditing.Service;
using QuaraZo.SharedServices.DataContracts;
using Forms.Auditing.Model;
using Forms.Auditing.Event;
using QuaraZo.SharedServices.DataTransfer;
using Forms.Persistence.EntityFramework.Repositories;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Provides query services for user Tasks
    /// </summary>
    public class TaskServices : ApiQueryServices
    {
        private IUserServices _UserServices;
        private StepServices _StepServices;
        private BusinessProcessServices _BPServices;

        /// <summary>
        /// Turns the due-date text in BulkActionParams into a DateTime? for both EditTaskAttr
        /// overloads, before it is converted to UTC.
        /// </summary>
        private IDueDateCalculator _DueDateCalculator;

        /// <summary>
        /// Answers team membership, member-right and admin-right questions for claim, reassign,
        /// approver building and the team-admin check; bound to the application context of the web
        /// context.
        /// </summary>
        private TeamUserService _TeamUserService;

        /// <summary>
        /// The context is stored first because the user services and team user service below read
        /// _WebApiContext while they are built; setting it later would hand them a null context.
        /// </summary>
        public TaskServices(IWebApiContext webContext)
        {
            _WebApiContext = webContext;
            // Asks for all users but only the listed user fields, with draft and team data turned
            // off.
            _UserServices = new UserServices(
                _WebApiContext,
                mode: "all",
                user_fields: "fullName,displayName,id,sid,avatar",
                draftMode: "none",
                draft_fields: "",
                teamMode: "none",
                team_fields: ""
                );
            // Limits step data to id, name and step type.
            _StepServices = new StepServices(stepMode: "all", step_fields: "id,name,stepType");
            _BPServices = new BusinessProcessServices();
            _DueDateCalculator = new DueDateCalculator();
            _TeamUserService = new TeamUserService(_WebApiContext.AppContext);
        }

        #region Edit Tasks

        /// <summary>
        /// (Deprecated) Claims the task at a given resume id for the current user. This method will no longer be avaiable after 10.1 release, please use the new method <see cref="ClaimTask(cf_bp_worker_instnc_to_resume, cf_users, team, string)"/>
        /// </summary>
        /// <param name="resumeId">Unique ID for the worker resume associated with the task the claim</param>
        /// <param name ="comment">User comment when claim the task</param>
        public void ClaimTask(string resumeId, string comment = null)
        {
            // Eager-loads each approver's team and user snapshot, because the claim overload
            // matches the user against snapshots and takes the team from approver rows, plus the
            // worker instance and its process.
            cf_bp_worker_instnc_to_resume wr = _TryGetWorkerResume(resumeId, i => i.cf_bp_instance_approvers.Select(s => s.team), i => i.cf_bp_instance_approvers.Select(s => s.cf_user_snapshot), f => f.cf_bp_worker_instances, f => f.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes);
            cf_users user = _GetCurrentUser();
            // Passes no team, so the overload picks the claim team from the approver rows.
            ClaimTask(wr, user, null, comment);
        }

        /// <summary>
        /// Claims the task at a given resume.
        /// </summary>
        /// <param name="wr">The worker resume object of the task to claim</param>
        /// <param name="user">The user claim the task</param>
        /// <param name="teamClaim">If given, the team where the user will claim the task from</param>
        /// <param name="comment">User comment when claim the task</param>
        /// <exception cref="LFFormsException"/>
        public void ClaimTask(cf_bp_worker_instnc_to_resume wr, cf_users user, team teamClaim = null, string comment = null)
        {
            // Only a task whose status is ASSIGNED can be claimed; any other status, such as
            // UNDER_REVIEW, throws TASK_NOT_ASSIGNED before any rights are checked.
            if (wr.status != WorkerInstanceToResumeStatus.ASSIGNED)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TASK_NOT_ASSIGNED);
            }

            //check if user is found in the approvers, if yes, they should be able to claim the task for the team they came from
            cf_bp_instance_approvers personalApprover = wr.cf_bp_instance_approvers.FirstOrDefault(f => f.cf_user_snapshot?.user_id == user.user_id);

            // A user named directly as an approver needs no team right. The team on their own
            // approver row, which may be null, becomes the claim team unless the caller passed
            // one.
            if (personalApprover != null)
            {
                if (teamClaim == null)
                {
                    teamClaim = personalApprover.team;
                }
            }
            else
            {
                // Otherwise the user must hold CAN_CLAIM_ASSIGNMENTS in at least one team-only
                // approver row, one with a team id and no user snapshot. The rows are checked in
                // order, and the first team that grants the right is kept.
                team teamLeastOne = null;
                foreach (var teamEntry in wr.cf_bp_instance_approvers.Where(f => f.team_id.HasValue && f.user_snapshot_id == null))
                {
                    if (_TeamUserService.IsUserInTeamWithMemberRights(teamEntry.team, user, TeamMemberRights.CAN_CLAIM_ASSIGNMENTS))
                    {
                        teamLeastOne = teamEntry.team;
                        break;
                    }
                }
                if (teamLeastOne == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM);
                }

                // A team passed by the caller is kept even when it is not the team that proved the
                // right; the matched team is used only when none was given.
                if (teamClaim == null)
                {
                    teamClaim = teamLeastOne;
                }
            }

            // Validation ends here; the status change and the stored claim are done by
            // UserTaskService.
            new UserTaskService(_WebApiContext.AppContext).ClaimTask(wr, user, teamClaim, comment);
        }

        /// <summary>
        /// (Deprecated) Releases the task associated with the worker resume represented by the resume id. This method will no longer be avaiable after 10.1 release, please use the new method <see cref="ReleaseTask(cf_bp_worker_instnc_to_resume, bool, cf_users, string)"/>
        /// </summary>
        /// <param name="resumeId">Unique ID for the worker resume associated with the task the release</param>
        /// <param name="keepDraft">Determines whether the draft associated with this task shuold be kept</param>
        /// <param name ="comment">User comment when release the task</param>
        public void ReleaseTask(string resumeId, bool keepDraft = false, string comment = null)
        {
            // Eager-loads the task owner snapshot and the approver rows, which the release
            // overload reads for its rights and approver-count checks.
            cf_bp_worker_instnc_to_resume wr = _TryGetWorkerResume(resumeId, f => f.task_owner_snapshot, f => f.cf_bp_instance_approvers, f => f.cf_bp_worker_instances, f => f.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes);
            cf_users user = _GetCurrentUser();
            ReleaseTask(wr, keepDraft, user, comment);
        }

        /// <summary>
        /// Releases the task which is associated with the given worker resume object.
        /// </summary>
        /// <param name="wr">The unique ID for the worker resume associated with the task the release</param>
        /// <param name="keepDraft">Determines whether the draft associated with this task shuold be kept</param>
        /// <param name="user">The user release the task</param>
        /// <param name="comment">User comment when release the task</param>
        /// <exception cref="LFFormsException"/>
        public void ReleaseTask(cf_bp_worker_instnc_to_resume wr, bool keepDraft, cf_users user, string comment = null)
        {
            // Release applies only to a task in UNDER_REVIEW status; an ASSIGNED task throws
            // TASK_NOT_UNDERREVIEW.
            if (wr.status != WorkerInstanceToResumeStatus.UNDER_REVIEW)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TASK_NOT_UNDERREVIEW);
            }
            // The process-admin check runs first, so the owner snapshot is read only for
            // non-admins; a non-admin must be the current task owner.
            if (!_HasProcessAdminRight(wr, user) && wr.task_owner_snapshot.user_id != user.user_id)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_TASK_CLAIM_OR_MANAGE_RIGHT);
            }
            // Release is refused when the task has fewer than two approver rows and one of them is
            // a personal user. For example, a single personal approver throws RELEASE_NOT_ALLOWED,
            // while a single team row, no rows, or two rows of any kind are allowed.
            if (wr.cf_bp_instance_approvers.Count < 2)
            {
                if (wr.cf_bp_instance_approvers.Any(f => f.user_snapshot_id.HasValue))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RELEASE_NOT_ALLOWED);
                }
            }

            // The draft is deleted before the release call unless keepDraft is set, so a failed
            // deletion throws and the task stays claimed.
            if (wr.draft_id.HasValue && !keepDraft)
            {
                SubmissionServices subservice = new SubmissionServices();
                subservice.DeleteDraft(_WebApiContext.AppContext, _WebApiContext.SubmissionRepository, wr.draft_id.Value, GlobalVariables.EnableAttachmentTransfer);
            }
            new UserTaskService(_WebApiContext.AppContext).ReleaseTask(wr, user, comment);
        }

        /// <summary>
        /// (Deprecated) Edit the associated tasks attributes represented by the resume id
        /// </summary>
        /// <param name="id">unique ID for the worker response the task belongs to</param>
        /// <param name="bulkAction">Type of edit, can be priority or due date</param>
        /// <param name="bulkParams">To edit priority or due date.</param>
        public void EditTaskAttr(string id, TaskControllerBulkAction bulkAction, BulkActionParams bulkParams = null)
        {
            // The current user is resolved before the resume is loaded, so an unknown SID fails
            // before a missing resume does.
            var currentUser = _GetCurrentUser();
            var wr = _TryGetWorkerResume(id, f => f.task_owner_snapshot, f => f.cf_bp_worker_instances.cf_bp_steps);
            EditTaskAttr(wr, currentUser, bulkAction, bulkParams);
        }

        /// <summary>
        /// Edit the task attributes of the given task.
        /// </summary>
        /// <param name="wr">unique ID for the worker response the task belongs to</param>
        /// <param name="currentUser">user who is going to edit the task</param>
        /// <param name="bulkAction">Type of edit, can be priority or due date</param>
        /// <param name="bulkParams">To edit priority or due date.</param>
        public void EditTaskAttr(cf_bp_worker_instnc_to_resume wr, cf_users currentUser, TaskControllerBulkAction bulkAction, BulkActionParams bulkParams = null)
        {
            // Both rights are computed, and either one is enough: a team admin with
            // CAN_MANAGE_CLAIMED_TASKS on the task's team, or a process admin.
            bool teamAdmin = _HasTeamAdminRight(wr, currentUser, TeamAdminRights.CAN_MANAGE_CLAIMED_TASKS);
            bool processAdmin = _HasProcessAdminRight(wr, currentUser);
            if (!teamAdmin && !processAdmin)
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }
            var service = new UserTaskService(_WebApiContext.AppContext);
            TaskActionParams actParams = new TaskActionParams();
            switch (bulkAction)
            {
                case TaskControllerBulkAction.EditPriority:
                    // When the priority already matches, no service call is made and nothing is
                    // recorded.
                    if (wr.current_priority != bulkParams.priority)
                    {
                        actParams.priority = bulkParams.priority;
                        service.DEPRICATED_ChangeTaskAttr(wr, currentUser, TaskActionType.ChangePriority, actParams);
                    }
                    break;
                case TaskControllerBulkAction.EditDueDate:
                    // A null parse result stays null through the conversion. The timeZone value is
                    // read as a system time zone id and the local time is converted to UTC.
                    DateTime? proposedDueDate = _DueDateCalculator.ParseDueDate(bulkParams.dueDate);
                    DateTime? proposedDueDateInUTC = proposedDueDate.HasValue ? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(proposedDueDate.Value, bulkParams.timeZone, "UTC") : (DateTime?)null;
                    // The pattern match skips a null date. A UTC date equal to or earlier than now
                    // is rejected here, while the bulk overload rejects only dates strictly
                    // earlier than now.
                    if (proposedDueDateInUTC is DateTime finalDueDate && finalDueDate <= DateTime.UtcNow)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DUE_DATE_LESS_THAN_CURRENT);
                    }

                    // Nullable comparison, so null against a null due_date counts as unchanged and
                    // skips the call, while null against a set date is sent as a change.
                    if (proposedDueDateInUTC != wr.due_date)
                    {
                        actParams.dueDate = proposedDueDateInUTC;
                        service.DEPRICATED_ChangeTaskAttr(wr, currentUser, TaskActionType.ChangeDueDate, actParams);
                    }
                    break;
            }
        }

        /// <summary>
        /// Renames the drafts of the given submissions.
        /// </summary>
        /// <param name="submissionIds">A collection of unique submission identifiers.</param>
        /// <param name="draftName">The new draft name.</param>
        /// <returns>A <see cref="BulkActionResultDCList"/> containing the results of the bulk action.</returns>
        public BulkActionResultDCList EditDraftName(IEnumerable<int> submissionIds, string draftName)
        {
            // Only null is rejected; an empty string passes and can be applied as a name.
            if (draftName == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.CANNOT_BE_EMPTY);
            }

            List<int> validatedSubmissionsForProcessing = new();
            List<int> duplicateSubmissions = new();
            List<KeyValuePair<int, Exception>> errLst = new List<KeyValuePair<int, Exception>>();
            // Loads every requested submission in one query; the loop below then finds each one in
            // memory by id.
            var submissions = _WebApiContext.BusinessProcessRepository.FilterFormSubmissions(submissionIds.FastContains<cf_submissions, int>("submission_id"));
            foreach (var submissionId in submissionIds)
            {
                var submission = (cf_form_submissions)submissions.FirstOrDefault(f => f.submission_id == submissionId);
                try
                {
                    // A missing submission, or one whose process_id names no valid business
                    // process, gets NON_EXISTING_SUBMISSION_ID for that id only. Submissions with
                    // a null process_id skip the process check.
                    if (submission == null || ((submission.process_id != null) && !_WebApiContext.BusinessProcessRepository.ExistValidBusinessProcessByProcessId((int)submission.process_id)))
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NON_EXISTING_SUBMISSION_ID);
                    }
                    else
                    {
                        // A name equal to the current draft_name is treated as a no-op: the id is
                        // reported without an error and is not sent to the service.
                        if (draftName == submission.draft_name)
                        {
                            duplicateSubmissions.Add(submissionId);
                        }
                        else
                        {
                            validatedSubmissionsForProcessing.Add(submissionId);
                        }
                    }
                }
                catch (Exception e)
                {
                    errLst.Add(new KeyValuePair<int, Exception>(submissionId, e));
                }
            }
            // Only ids that need a change are sent, in one call. The returned list pairs ids with
            // exception values and is merged back below.
            var errExtra = new UserTaskService(_WebApiContext.AppContext).ChangeDraftName(validatedSubmissionsForProcessing, draftName);
            BulkActionResultDCList res = new BulkActionResultDCList();
            // Results follow input order, and a repeated id yields one entry per occurrence.
            // Precedence is local error, then duplicate with no exception, then the exception
            // value the service paired with the id. An id the service did not report gets
            // INVALID_RESPONSE.
            foreach (var submissionId in submissionIds)
            {
                if (errLst.Any(s => s.Key == submissionId))
                {
                    KeyValuePair<int, Exception> err = errLst.First(s => s.Key == submissionId);
                    res.Add(new BulkActionResultDC(submissionId, err.Value));
                }
                else
                {
                    if (duplicateSubmissions.Contains(submissionId))
                    {
                        res.Add(new BulkActionResultDC(submissionId));
                    }
                    else if (errExtra.Any(s => s.Key == submissionId))
                    {
                        KeyValuePair<int, Exception> err = errExtra.First(s => s.Key == submissionId);
                        res.Add(new BulkActionResultDC(submissionId, err.Value));
                    }
                    else
                    {
                        res.Add(new BulkActionResultDC(submissionId, LFFormsExceptionFactory.Current.NewException(FormsErrorCode.INVALID_RESPONSE)));
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// The bulk edit validates the new value once, before any resume is loaded, so a bad
        /// priority or a past date fails the whole request with an exception instead of per-id
        /// results. After that it runs the same preload, check, single service call and merge as
        /// EditDraftName.
        /// </summary>
        public BulkActionResultDCList EditTaskAttr(IEnumerable<string> resumeIds, TaskControllerBulkAction bulkAction, BulkActionParams bulkParams, bool doNotification)
        {
            TaskActionType actType;
            TaskActionParams actParams = new TaskActionParams();
            switch (bulkAction)
            {
                case TaskControllerBulkAction.EditPriority:
                    var priority = bulkParams.priority;
                    // Priority must be in the range 0 to 3 inclusive; for example 4 or -1 throws
                    // CANNOT_BE_EMPTY.
                    if (priority < 0 || priority > 3)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.CANNOT_BE_EMPTY);
                    }
                    actParams.priority = bulkParams.priority;
                    actType = TaskActionType.ChangePriority;
                    break;
                case TaskControllerBulkAction.EditDueDate:
                    DateTime? proposedDueDate = _DueDateCalculator.ParseDueDate(bulkParams.dueDate);
                    DateTime? proposedDueDateInUTC = proposedDueDate.HasValue ? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(proposedDueDate.Value, bulkParams.timeZone, "UTC") : (DateTime?)null;
                    // Only a date strictly earlier than now is rejected; null means the due date
                    // is cleared and passes.
                    if (proposedDueDateInUTC != null && proposedDueDateInUTC < DateTime.UtcNow)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DUE_DATE_LESS_THAN_CURRENT);
                    }
                    actParams.dueDate = proposedDueDateInUTC;
                    actType = TaskActionType.ChangeDueDate;
                    break;
                // Any other action value ends the request with NotImplementedException.
                default:
                    throw new NotImplementedException("Unknown Task Property");
            }
            // The user object comes straight from the logon stub, so unlike _GetCurrentUser there
            // is no SID lookup and no missing-user exception here.
            var currentUser = _WebApiContext.CurrentLogonUserStub.GetUserObject();
            List<string> validatedResumesForProcessing = new();
            List<string> duplicatedResumes = new();
            List<KeyValuePair<string, Exception>> errLst = new List<KeyValuePair<string, Exception>>();
            // Resumes and their archive rows are each loaded in one query. The archives are used
            // only to explain ids that have no live resume.
            var wrs = _WebApiContext.WorkerInstanceToResumeRepository.FilterWorkerResumes(resumeIds.FastContains<cf_bp_worker_instnc_to_resume, string>("resume_id"));
            var preLoadedWorkerResumeArchive = _WebApiContext.WorkerInstanceToResumeArchiveRepository.FilterWorkerResumeArchives(resumeIds.FastContains<cf_bp_worker_instnc_to_resume_archive, string>("resume_id"));
            foreach (var resumeId in resumeIds)
            {
                try
                {
                    var wr = wrs.FirstOrDefault(w => w.resume_id == resumeId);
                    if (wr == null)
                    {
                        // A missing resume is reported with the archive-derived error for that id,
                        // and the loop goes on.
                        throw GetExceptionOnWorkerResumeNotFound(resumeId, preLoadedWorkerResumeArchive);
                    }

                    // Rights are checked per task with the same rule as the single-task overload,
                    // so one batch can mix allowed and refused tasks.
                    bool teamAdmin = _HasTeamAdminRight(wr, currentUser, TeamAdminRights.CAN_MANAGE_CLAIMED_TASKS);
                    bool processAdmin = _HasProcessAdminRight(wr, currentUser);
                    if (!teamAdmin && !processAdmin)
                    {
                        throw LFFormsExceptionFactory.Current.NoAuthorityError();
                    }
                    // An unchanged due date, including null against null, is a duplicate. The
                    // continue skips the priority comparison, which cannot match for this action
                    // anyway.
                    if (bulkAction == TaskControllerBulkAction.EditDueDate && actParams.dueDate == wr.due_date)
                    {
                        duplicatedResumes.Add(resumeId);
                        continue;
                    }
                    // The stored priority is cast to int before it is compared with the requested
                    // value.
                    if (bulkAction == TaskControllerBulkAction.EditPriority && actParams.priority == (int)wr.current_priority)
                    {
                        duplicatedResumes.Add(resumeId);
                    }
                    else
                    {
                        validatedResumesForProcessing.Add(resumeId);
                    }
                }
                catch (Exception e)
                {
                    errLst.Add(new KeyValuePair<string, Exception>(resumeId, e));
                }
            }
            // Only changed tasks are sent, together with the action, its parameters and whether
            // notifications go out; failures come back as id and exception pairs.
            var errExtra = new UserTaskService(_WebApiContext.AppContext).ChangeTaskAttribute(validatedResumesForProcessing, currentUser, actType, actParams, doNotification);

            BulkActionResultDCList res = new();
            // The merge order matches EditDraftName: local error, duplicate with a null exception,
            // service pair, then INVALID_RESPONSE for an id the service did not report. Every
            // entry passes false as its third argument.
            foreach (var resumeId in resumeIds)
            {
                if (errLst.Any(s => s.Key == resumeId))
                {
                    KeyValuePair<string, Exception> err = errLst.First(s => s.Key == resumeId);
                    res.Add(new BulkActionResultDC(resumeId, err.Value, false));
                }
                else if (duplicatedResumes.Contains(resumeId))
                {
                    res.Add(new BulkActionResultDC(resumeId, null, false));
                }
                else if (errExtra.Any(s => s.Key == resumeId))
                {
                    KeyValuePair<string, Exception> err = errExtra.First(s => s.Key == resumeId);
                    res.Add(new BulkActionResultDC(resumeId, err.Value, false));
                }
                else
                {
                    res.Add(new BulkActionResultDC(resumeId, LFFormsExceptionFactory.Current.NewException(FormsErrorCode.INVALID_RESPONSE), false));
                }
            }
            return res;
        }

        /// <summary>
        /// Reassigns the task associated with a given resume id
        /// </summary>
        /// <param name="resumeId">Unique ID for the underlying worker resume of the task</param>
        /// <param name="approversDC">List of user approvers or groups to claim the task, outputted in an ApproverDCList object</param>
        /// <param name="comment">User comment the the reassignment action</param>
        /// <param name="keepDraft">Determines whether the draft associated with this task shuold be kept</param>
        public void ReassignTask(string resumeId, ApproverDCList approversDC, string comment = "", bool keepDraft = false)
        {
            // Only the step is eager-loaded, because the reassign overload parses the step's
            // definition JSON.
            cf_bp_worker_instnc_to_resume wr = _TryGetWorkerResume(resumeId, f => f.cf_bp_worker_instances.cf_bp_steps);
            cf_users currentUser = _GetCurrentUser();
            // Any failure is tagged with the instance id, and with the process id when the main
            // instance and process navigations are present, before it is rethrown to the caller.
            try
            {
                ReassignTask(wr, currentUser, approversDC, keepDraft, comment);
            }
            catch (Exception e)
            {
                if (wr.cf_bp_worker_instances != null)
                {
                    e.SetInstanceId(wr.cf_bp_worker_instances.bp_instance_id);
                    if (wr.cf_bp_worker_instances.cf_bp_main_instances != null && wr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes != null)
                    {
                        // A null bp_id is tagged as 0 through GetValueOrDefault.
                        e.SetBpId(wr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.GetValueOrDefault());
                    }
                }
                throw e;
            }
        }

        /// <summary>
        /// Loads the resume with its step and the current user, then delegates to the overload that
        /// does the admin and step checks.
        /// </summary>
        public void ResendEmailNotification(string resumeId)
        {
            cf_bp_worker_instnc_to_resume wr = _TryGetWorkerResume(resumeId, f => f.cf_bp_worker_instances.cf_bp_steps);
            cf_users currentUser = _GetCurrentUser();
            try
            {
                ResendEmailNotification(wr, currentUser);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Checks each resume in turn, with one load per id. Per-id failures are appended to the
        /// caller's bulkActionResults, and ids that pass add nothing. A NOT_USERS_TASKS error is
        /// rethrown and stops the whole loop, so later ids are not checked.
        /// </summary>
        public void CheckTaskStatus(string[] resumeIds, BulkActionResultDCList bulkActionResults, bool checkTeamMember)
        {
            var currentUser = _GetCurrentUser();
            foreach (string resumeId in resumeIds)
            {
                try
                {
                    cf_bp_worker_instnc_to_resume wr = _TryGetWorkerResume(resumeId, f => f.cf_bp_worker_instances.cf_bp_steps);
                    cf_bp_main_instances cf_bp_instance = wr.cf_bp_worker_instances.cf_bp_main_instances;
                    // The visibility check runs when the task has no main instance or the user
                    // lacks BpUserRole on its process; users who hold that role skip it.
                    bool isNotBpAdmin = cf_bp_instance == null || !LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.BpUserRole, cf_bp_instance.cf_bp_processes.bp_id.Value);
                    if (isNotBpAdmin)
                    {
                        TaskAssignmentService taskAssignmentService = new TaskAssignmentService(_WebApiContext.AppContext);
                        bool isTaskOwnerVisible = taskAssignmentService.IsTaskVisibleToUser(wr, currentUser.user_id);

                        if (!isTaskOwnerVisible)
                        {
                            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NOT_USERS_TASKS);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Forms exceptions other than NOT_USERS_TASKS, and any other exception, are
                    // recorded against the id instead of stopping the loop.
                    LFFormsException formsEx = e as LFFormsException;
                    if (formsEx != null)
                    {
                        if (formsEx.GetErrorCode() == FormsErrorCode.NOT_USERS_TASKS)
                        {
                            throw formsEx;
                        }
                        bulkActionResults.Add(new BulkActionResultDC(resumeId, formsEx));
                    }
                    else
                    {
                        bulkActionResults.Add(new BulkActionResultDC(resumeId, e));
                    }
                }
            }
        }
        /// <summary>
        /// Reassigns the given task
        /// </summary>
        /// <param name="wr">The worker resume représenting the task to be assigned</param>
        /// <param name="currentUser">The user of the action</param>
        /// <param name="approversDC">List of user approvers or groups to claim the task, outputted in an ApproverDCList object</param>
        /// <param name="comment">User comment the the reassignment action</param>
        /// <param name="keepDraft">Determines whether the old draft associated with this task shuold be kept</param>
        public void ReassignTask(cf_bp_worker_instnc_to_resume wr, cf_users currentUser, ApproverDCList approversDC, bool keepDraft, string comment = "")
        {
            // A process admin can reassign and is also treated as holding team-admin rights for
            // the step check below. Anyone else must be the task owner or a team admin with
            // CAN_REASSIGN_TASKS on the task's team.
            bool isProcessAdmin = _HasProcessAdminRight(wr, currentUser);
            bool teamAdminRight = isProcessAdmin;
            bool canReassign = teamAdminRight;

            if (!canReassign)
            {
                if (wr.task_owner_snapshot != null && wr.task_owner_snapshot.user_id == currentUser.user_id)
                {
                    canReassign = true;
                }
                // The team right is computed even when the user is already the owner, because
                // teamAdminRight is used again in the step-level check.
                if (wr.team != null)
                {
                    teamAdminRight = _TeamUserService.IsUserInTeamWithAdminRights(wr.team, currentUser, TeamAdminRights.CAN_REASSIGN_TASKS);
                    canReassign |= teamAdminRight;
                }
            }

            if (!canReassign)
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }
            cf_bp_steps step = wr.cf_bp_worker_instances.cf_bp_steps;

            // The step definition is read as a UserTask; a definition that deserialises to null
            // throws INVALID_RESPONSE.
            UserTask UserTask = JsonConvert.DeserializeObject<UserTask>(step.definition_json);
            if (UserTask == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.INVALID_RESPONSE);
            }

            // When the step turns reassignment off, only team or process admins get through; an
            // owner without admin rights gets REASSIGN_NOT_ALLOWED.
            if (!UserTask.IsReassignEnabled && !teamAdminRight)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.REASSIGN_NOT_ALLOWED);
            }

            // When this is false, so the step turns reassignment off and the user is only a team
            // admin, every new approver row must keep the task's current team.
            bool canReslectTeamForLocalXSQty = UserTask.IsReassignEnabled || isProcessAdmin;

            cf_user_snapshot currentUserSnapshot = currentUser.GetLatestSnapshot();

            // ApproverDC entries are split three ways. A sid or user id without a team id is a
            // personal approver, and a team id with neither user id nor sid is a team. An entry
            // that has both a team and a user fits none of the sets, and the HashSets remove
            // duplicates.
            HashSet<string> sids = new HashSet<string>(approversDC.Where((ApproverDC f) => f.sid != null && !f.team_id.HasValue).Select(f => f.sid).Distinct());
            HashSet<int> userIds = new HashSet<int>(approversDC.Where((ApproverDC f) => f.user_id.HasValue && !f.team_id.HasValue).Select(f => f.user_id.Value).Distinct());
            HashSet<int> teamIds = new HashSet<int>(approversDC.Where((ApproverDC f) => f.team_id.HasValue && f.user_id == null && f.sid == null).Select(f => f.team_id.Value).Distinct());

            // The sid and user id matches are ORed into one filter, so a user named both ways is
            // loaded once.
            var personalApproverFilter = sids.ToList().FastContains<cf_users, string>("sid").Or(userIds.ToList().FastContains<cf_users, int>("user_id"));

            var _approverList = _WebApiContext.UserRepository.GetUsersByFilter(personalApproverFilter);

            var activeapproverList = _approverList.Where(a => a.is_activated == 1);

            // Only deactivated directory and identity-service users count here. The error is
            // raised when none of the selected users is active and at least one such user is
            // disabled, for example two deactivated directory users.
            var disabledapproverList = _approverList.Where(a => (a.user_type == UserType.USERDIRECTORY || a.user_type == UserType.USERIDENTITYSERVICE) && a.is_activated == 0);

            if (!activeapproverList.Any() && disabledapproverList.Any())
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.REASSIGN_ALL_INACTIVE_USERS, step.name);
            }

            var _teamList = _WebApiContext.TeamRepository.GetTeamsByFilter(teamIds.ToList().FastContains<team, int>("id"));
            // Only active users are passed on. With no active user and no team the list is empty,
            // which leads to INVALID_APPROVER_SELECTED below.
            var approverList = CreateApprovalObjects(activeapproverList.ToList(), _teamList, wr.team);
            // At least one approver row and at most one team are required; for example one user
            // plus two teams, or nothing at all, throws with the step name.
            if (approverList.Count() == 0 || _teamList.Count > 1)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.INVALID_APPROVER_SELECTED, step.name);
            }
            // A single selected team that is marked deleted is rejected with its name.
            if (_teamList.Count == 1 && _teamList.First().is_deleted)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DELETED_TEAM_CANNOT_BE_USED, _teamList.First().name);
            }
            // Nothing is reassigned when the only active approver is the current task owner
            if (wr.task_owner_snapshot == null || wr.task_owner_snapshot.cf_users == null || !(activeapproverList.Count() == 1 && activeapproverList.Any(a => a.user_id == wr.task_owner_snapshot.cf_users.user_id)))
            {
                // Each row's team is compared with the task's team. Rows for another team fail,
                // and so do personal rows whose team was cleared because an approver was not in
                // the original team.
                if (!canReslectTeamForLocalXSQty)
                {
                    foreach (var personalApprover in approverList)
                    {
                        if (personalApprover.team != wr.team)
                        {
                            throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM);
                        }
                    }
                }
                // The old draft is deleted only once the reassignment goes ahead, and before the
                // service call, unless keepDraft is set.
                if (wr.draft_id.HasValue && !keepDraft)
                {
                    SubmissionServices subservice = new SubmissionServices();
                    subservice.DeleteDraft(_WebApiContext.AppContext, _WebApiContext.SubmissionRepository, wr.draft_id.Value, GlobalVariables.EnableAttachmentTransfer);
                }

                // UserTaskService stores the new approver rows and performs the reassignment.
                new UserTaskService(_WebApiContext.AppContext).ReassignTask(wr, approverList, currentUser, keepDraft, comment);
            }
        }

        /// <summary>
        /// Resending needs process admin rights, a step whose definition sets NotifyApprover, and
        /// an instance that is not COMPLETED. These are checked in that order, and the first one
        /// that fails throws.
        /// </summary>
        public void ResendEmailNotification(cf_bp_worker_instnc_to_resume wr, cf_users currentUser)
        {
            if (!_HasProcessAdminRight(wr, currentUser))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }
            cf_bp_worker_instances instance = wr.cf_bp_worker_instances;
            cf_bp_steps step = instance.cf_bp_steps;
            UserTask UserTask = JsonConvert.DeserializeObject<UserTask>(step.definition_json);
            if (UserTask == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.INVALID_RESPONSE);
            }
            if (!UserTask.NotifyApprover)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TASK_NEVER_NOTIFY_APPROVERS);
            }
            if (instance.status == RoutingInstanceStatus.COMPLETED)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.CANNOT_RESEND_EMAIL_ON_COMPLETED_INSTNACE);
            }
            // The email goes out for the instance and resume through EmailSendService.
            EmailSendService EmailSendService = new EmailSendService(_WebApiContext.AppContext);
            EmailSendService.SendEmailForResendNotification(instance, wr);
        }

        /// <summary>
        /// Pre-direct approve a task associated with the given worker resume.
        /// </summary>
        /// <param name="resumeIds">A collection of unique ID(s) for the worker resume(s) associated with the task(s) to direct approve</param>
        /// <param name="drafts">A collection of submission(s) used for draft deletion check</param>
        /// <param name="action">The action button to push on behalf the task owner</param>
        /// <exception cref="LFFormsException"/>
        public BulkActionResultDCList PreDirectApproval(IEnumerable<string> resumeIds, IEnumerable<cf_form_submissions> drafts, string action)
        {
            // Validates each requested resume for direct approval: a live resume, the
            // direct-approval rights test, no pending draft, and an action that matches a button.
            // It then approves the valid ones directly, or only reports them, depending on the
            // queue limit.
            BulkActionResultDCList res = new();
            var currentUser = _WebApiContext.CurrentLogonUserStub.GetUserObject();
            List<string> validatedResumesForProcessing = new();
            List<KeyValuePair<string, Exception>> errLst = new List<KeyValuePair<string, Exception>>();

            // Preload all worker resumes for improved performance
            var wrs = _WebApiContext.WorkerInstanceToResumeRepository.FilterWorkerResumes(resumeIds.FastContains<cf_bp_worker_instnc_to_resume, string>("resume_id"));
            // Archive rows are preloaded so missing ids can be explained without one query per id.
            var preLoadedWorkerResumeArchive = _WebApiContext.WorkerInstanceToResumeArchiveRepository.FilterWorkerResumeArchives(resumeIds.FastContains<cf_bp_worker_instnc_to_resume_archive, string>("resume_id"));
            foreach (var resumeId in resumeIds)
            {
                try
                {
                    var wr = wrs.FirstOrDefault(w => w.resume_id == resumeId);
                    if (wr == null)
                    {
                        throw GetExceptionOnWorkerResumeNotFound(resumeId, preLoadedWorkerResumeArchive);
                    }

                    // Walks from the resume through the worker instance and main instance to the
                    // business process, whose id and activation flag drive the rights check.
                    cf_business_processes bp = wr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.cf_business_processes;
                    // The check fails only when the user lacks BpDirectApprovalRole and the
                    // process is_activated value is not 1. A user without the role still passes
                    // for a process whose is_activated is 1.
                    bool isNotBpAdmin = !LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.BpDirectApprovalRole, bp.bp_id) && bp.is_activated != 1;
                    if (isNotBpAdmin)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM);
                    }

                    // Any supplied draft submission linked to this resume blocks direct approval
                    // with DIRECT_APPROVAL_DRAFT_FAIL.
                    if (drafts.Any(d => ((cf_submissions)d).cf_bp_worker_instnc_to_resume.Any(witr => witr.resume_id == resumeId)))
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.DIRECT_APPROVAL_DRAFT_FAIL);
                    }

                    // The action must match one of the step's enabled valid button labels,
                    // ignoring case. A null action fails every id, and a definition that
                    // deserialises to null throws inside the try and is recorded for that id.
                    UserTask userTask = JsonConvert.DeserializeObject<UserTask>(wr.cf_bp_worker_instances.cf_bp_steps.definition_json);
                    if (action == null || (userTask.GetEnabledValidButtonLabels().Any(b => action.Equals(b, StringComparison.OrdinalIgnoreCase)) == false))
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.DIRECT_APPROVAL_INVALID_ACTION, action);
                    }
                    validatedResumesForProcessing.Add(resumeId);
                }
                catch (Exception e)
                {
                    errLst.Add(new KeyValuePair<string, Exception>(resumeId, e));
                }
            }
            // When the valid count is at or under the queue limit, DirectApproval runs now with
            // sync set to true. Otherwise nothing is approved here, and valid ids are only
            // reported with true as the third argument. For example, with a limit of 50 and 60
            // valid ids, all 60 are reported without approval.
            int queueLimit = FormsAppContext.Current.OptionRepository.GetDirectApprovalQueueLimit();
            if (validatedResumesForProcessing.Count() <= queueLimit)
            {
                // DirectApproval receives only the validated ids and builds its own results; the
                // local errors are appended after them, so this list is not in input order.
                res = DirectApproval(validatedResumesForProcessing, action, null, null, true);

                foreach (var resumeId in resumeIds)
                {
                    if (errLst.Any(s => s.Key == resumeId))
                    {
                        KeyValuePair<string, Exception> err = errLst.First(s => s.Key == resumeId);
                        // Audit logs for user not having right to direct approve a task
                        if (err.Value is LFFormsException formsErr && formsErr.GetErrorCode() == FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM)
                        {
                            // Only no-right failures are audited; DirectApproval audits its own
                            // such failures.
                            AuditDirectApprovalNoAuthorityFailure(resumeId, action, formsErr.GetErrorCode());
                        }
                        res.Add(new BulkActionResultDC(resumeId, err.Value, false));
                    }
                }
            }
            else
            {
                foreach (var resumeId in resumeIds)
                {
                    if (errLst.Any(s => s.Key == resumeId))
                    {
                        KeyValuePair<string, Exception> err = errLst.First(s => s.Key == resumeId);
                        res.Add(new BulkActionResultDC(resumeId, err.Value, false));
                    }
                    else if (validatedResumesForProcessing.Contains(resumeId))
                    {
                        // Validated ids carry no exception and true as the third argument, while
                        // errors carry false.
                        res.Add(new BulkActionResultDC(resumeId, null, true));
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Direct approve a task associated with the given worker resume.
        /// </summary>
        /// <param name="resumeIds">A collection of unique ID(s) for the worker resume(s) associated with the task(s) to direct approve</param>
        /// <param name="action">The action button to push on behalf the task owner</param>
        /// <param name="comment">The comment to submit for task</param>
        /// <param name="ipAddr">The IP address information of the client</param>
        /// <param name="sync">Whether the direct approval is expected to be processed synchronously.</param>
        /// <exception cref="LFFormsException"/>
        public BulkActionResultDCList DirectApproval(IEnumerable<string> resumeIds, string action, string comment = null, string ipAddr = null, bool sync = false)
        {
            // Runs the direct-approval completion for each resume and collects errors per id, then
            // returns one result per input occurrence with no exception on success.
            var currentUser = _WebApiContext.CurrentLogonUserStub.GetUserObject();
            List<string> validatedResumesForProcessing = new();
            List<KeyValuePair<string, Exception>> errLst = new List<KeyValuePair<string, Exception>>();

            // One correlation id and one user-agent string are shared by every item in the batch.
            Guid correlationId = Guid.NewGuid();
            string userAgent = FormsHttpContext.Current.Request.UserAgent;
            foreach (string resumeId in resumeIds)
            {
                try
                {
                    // Each item carries the acting user's latest snapshot, the action and its
                    // resume id.
                    DirectApprovalItem DirectApproval = new DirectApprovalItem { User = currentUser.GetLatestSnapshot(), Action = action, ResumeId = resumeId };
                    ApprovalPreCheckService ACMService = new ApprovalPreCheckService(_WebApiContext.AppContext, DirectApproval);
                    bool isCompleteDirectApprovalValid = ACMService.CompleteDirectApproval(ipAddr, sync, userAgent, correlationId, DnsUtil.GetFQDN());
                    // A false return from the completion throws CANNOT_BE_EMPTY, which marks that
                    // id as failed without stopping the batch.
                    if (!isCompleteDirectApprovalValid)
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.CANNOT_BE_EMPTY);
                    }
                    validatedResumesForProcessing.Add(resumeId);
                }
                catch (Exception e)
                {
                    errLst.Add(new KeyValuePair<string, Exception>(resumeId, e));
                }
            }
            BulkActionResultDCList res = new BulkActionResultDCList();
            // Each id lands in exactly one of the two lists, so every input occurrence gets an
            // entry. No-right failures are audited before they are added.
            foreach (var resumeId in resumeIds)
            {
                if (errLst.Any(s => s.Key == resumeId))
                {
                    KeyValuePair<string, Exception> err = errLst.First(s => s.Key == resumeId);
                    // Audit logs for user not having right to direct approve a task
                    if (err.Value is LFFormsException formsErr && formsErr.GetErrorCode() == FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM)
                    {
                        AuditDirectApprovalNoAuthorityFailure(resumeId, action, formsErr.GetErrorCode());
                    }
                    res.Add(new BulkActionResultDC(resumeId, err.Value, false));
                }
                else if (validatedResumesForProcessing.Contains(resumeId))
                {
                    res.Add(new BulkActionResultDC(resumeId, null, false));
                }
            }
            return res;
        }

        /// <summary>
        /// Audit task complete failure audit event for direct approval fail due to no authority
        /// </summary>
        /// <param name="routingResumeId">routing resume Id</param>
        /// <param name="action">Action presses by user</param>
        /// <param name="errorCode">error code to record the failure event</param>
        private void AuditDirectApprovalNoAuthorityFailure(string routingResumeId, string action, FormsErrorCode errorCode)
        {
            // Returns early when the audit event logger is off and an id was given; otherwise it
            // looks up the resume and records the failure.
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled && !string.IsNullOrEmpty(routingResumeId))
            {
                return;
            }

            // The repository is built on FormsAppContext.Current rather than on the web context.
            WorkerInstanceToResumeRepository workerInstanceToResumeRepository = new WorkerInstanceToResumeRepository(FormsAppContext.Current);
            cf_bp_worker_instnc_to_resume taskResume = workerInstanceToResumeRepository.Find(routingResumeId);
            if (taskResume != null)
            {
                // Null-conditional navigation leaves the instance and process fields null when the
                // resume has no loaded instance or process.
                cf_bp_main_instances instance = taskResume.cf_bp_worker_instances?.cf_bp_main_instances;
                cf_business_processes business_process = instance?.cf_bp_processes?.cf_business_processes;
                // Guid.Parse throws when the routing resume id is not in a GUID format.
                AuditTaskCompleteModel taskCompleteModel = new AuditTaskCompleteModel()
                {
                    ResumeId = Guid.Parse(routingResumeId),
                    TaskName = taskResume.step_name,

                    BpId = business_process?.bp_id,
                    BpName = business_process?.name,

                    InstanceId = instance?.bp_instance_id,
                    InstanceName = instance?.title,

                    StepId = taskResume.step_id,
                    StepName = taskResume.step_name,

                    Action = action,
                };
                // The failure is recorded with the request's user agent and identity from
                // HttpContext, together with the given error code.
                FormsAuditEventFactory.TaskComplete(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, taskCompleteModel)
                    .RecordFailure(errorCode);
            }
        }

        /// <summary>
        /// Builds new approver rows: one per personal user and one team-only row per selected team.
        /// All personal rows share one team value: the original team is kept only when one was
        /// given, no team was selected, and every user belongs to it. For example, users A and B
        /// both in team T give rows with team T; if B is not in T, both rows get a null team.
        /// </summary>
        private List<cf_bp_instance_approvers> CreateApprovalObjects(ICollection<cf_users> approverList, ICollection<team> teamList, team originalteam = null)
        {
            List<cf_bp_instance_approvers> approvers = new List<cf_bp_instance_approvers>();
            if (approverList != null && approverList.Count > 0)
            {
                bool teamIsLost = originalteam == null || (teamList.Count > 0);// if originalTeam is null, that means we don't care anymore, if teamList.count > 0, then the team continues to be on the step, else still need to check if the team is being lost because of the other approvers not actually being on the team.

                if (!teamIsLost)
                {
                    foreach (var approver in approverList)// if the team no longer contains any of the new approvers, we need to update it
                    {
                        if (!_TeamUserService.IsUserInTeam(originalteam, approver))
                        {
                            teamIsLost = true;
                            break;
                        }
                    }
                }

                // Each personal row holds the user's latest snapshot rather than the user record.
                foreach (var personalApprover in approverList)
                {
                    var approverSnapShot = personalApprover.GetLatestSnapshot();
                    // An inactive user still gets a row; only a warning is logged.
                    if (!personalApprover.IsActivated)
                    {
                        FormsLoggingService.Current.LogWarning(FormsAppContext.Current, FormsErrorCode.PERSONABLE_ACCOUNT_IS_DISABLED, "CreateApprovalObjects");
                    }
                    approvers.Add(
                    new cf_bp_instance_approvers()
                    {
                        team = teamIsLost ? null : originalteam,
                        cf_user_snapshot = approverSnapShot
                    }
                    );
                }
            }
            // Team rows hold the team alone, with no user snapshot.
            if (teamList != null && teamList.Count > 0)
            {
                foreach (var t in teamList)
                {
                    approvers.Add(
                    new cf_bp_instance_approvers()
                    {
                        team = t,
                    }
                    );
                }
            }
            return approvers;
        }

        /// <summary>
        /// Looks the logon user up by SID; an unknown SID throws NO_USER_CLAIM_RIGHT_ON_TASK_TEAM.
        /// </summary>
        private cf_users _GetCurrentUser()
        {
            var user = _WebApiContext.UserRepository.GetUserBySID(_WebApiContext.CurrentLogonUserStub.SID);
            if (user == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_USER_CLAIM_RIGHT_ON_TASK_TEAM);
            }
            return user;
        }

        /// <summary>
        /// Splits the approver entries the same way as ReassignTask and returns the usernames of
        /// the matched users. Only the name of the first matched team is used, or null when no team
        /// matched.
        /// </summary>
        public AuditTaskActionModel GetAuditTaskActionApproverInfoByApproversDC(ApproverDCList approversDC)
        {
            HashSet<string> sids = new HashSet<string>(approversDC.Where((ApproverDC f) => f.sid != null && !f.team_id.HasValue).Select(f => f.sid).Distinct());
            HashSet<int> userIds = new HashSet<int>(approversDC.Where((ApproverDC f) => f.user_id.HasValue && !f.team_id.HasValue).Select(f => f.user_id.Value).Distinct());
            HashSet<int> teamIds = new HashSet<int>(approversDC.Where((ApproverDC f) => f.team_id.HasValue && f.user_id == null && f.sid == null).Select(f => f.team_id.Value).Distinct());
            var personalApproverFilter = sids.ToList().FastContains<cf_users, string>("sid").Or(userIds.ToList().FastContains<cf_users, int>("user_id"));
            List<string> approvers = _WebApiContext.UserRepository.GetUsersByFilter(personalApproverFilter).Select(user => user.username).ToList();
            List<string> teams = _WebApiContext.TeamRepository.GetTeamsByFilter(teamIds.ToList().FastContains<team, int>("id")).Select(t => t.name).ToList();

            return new AuditTaskActionModel(teams.Count == 0 ? null : teams[0], approvers); ;
        }

        /// <summary>
        /// Returns one audit model per input id, in input order, using one preload query.
        /// </summary>
        public List<AuditTaskActionModel> GetAuditTaskActionModelsByResumeIds(IEnumerable<string> resumeIds)
        {

            var wrs = _WebApiContext.WorkerInstanceToResumeRepository.FilterWorkerResumes(resumeIds.FastContains<cf_bp_worker_instnc_to_resume, string>("resume_id"));
            List<AuditTaskActionModel> result = new List<AuditTaskActionModel>();
            foreach (var resumeId in resumeIds)
            {
                cf_bp_worker_instnc_to_resume wr = wrs.FirstOrDefault(w => w.resume_id == resumeId);
                // A missing resume gives null approver names and a null team name. A team-only row
                // adds a null username to the list.
                List<string> approverNames = wr?.cf_bp_instance_approvers?.Select(aprs => aprs.cf_user_snapshot?.username).ToList();
                string teamName = wr?.team?.name;

                AuditTaskActionModel auditTaskActionModel = new AuditTaskActionModel(resumeId, teamName, approverNames);
                // The stored due date is tagged as UTC before it becomes a DateTimeOffset; a
                // missing resume or date gives null.
                auditTaskActionModel.DueDate = wr != null && wr.due_date != null ? new DateTimeOffset(DateTime.SpecifyKind((DateTime)wr.due_date, DateTimeKind.Utc)) : null;
                // A missing resume is audited with priority 0.
                auditTaskActionModel.Priority = (AuditTaskPriority)(wr != null ? wr.current_priority : 0);

                result.Add(auditTaskActionModel);
            }
            return result;
        }

        /// <summary>
        /// Uses FindIncluding when navigation includes are given and plain Find otherwise. A
        /// missing resume throws the archive-derived error from GetExceptionOnWorkerResumeNotFound.
        /// </summary>
        private cf_bp_worker_instnc_to_resume _TryGetWorkerResume(string resumeId, params Expression<Func<cf_bp_worker_instnc_to_resume, object>>[] includeProperties)
        {
            cf_bp_worker_instnc_to_resume wr;
            if (includeProperties.Length > 0)
                wr = (_WebApiContext.WorkerInstanceToResumeRepository as IEntityRepository<cf_bp_worker_instnc_to_resume>).FindIncluding(resumeId, includeProperties);
            else
                wr = (_WebApiContext.WorkerInstanceToResumeRepository as IEntityRepository<cf_bp_worker_instnc_to_resume>).Find(resumeId);
            if (wr == null)
            {
                throw GetExceptionOnWorkerResumeNotFound(resumeId);
            }
            return wr;
        }

        /// <summary>
        /// Checks BpUserRole for the task's process through the application context. bp_id.Value
        /// throws when the process has no id.
        /// </summary>
        private bool _HasProcessAdminRight(cf_bp_worker_instnc_to_resume wr, cf_users user)
        {
            var process = wr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes;
            int bpId = process.bp_id.Value;
            return LfFormsRolesServices.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.BpUserRole, bpId);
        }

        /// <summary>
        /// False when the task has no team; otherwise the admin right is looked up in the task's
        /// team.
        /// </summary>
        private bool _HasTeamAdminRight(cf_bp_worker_instnc_to_resume wr, cf_users user, TeamAdminRights right, Dictionary<int, bool> teamRightCache = null)
        {
            return wr.team != null && _TeamUserService.IsUserInTeamWithAdminRights(wr.team, user, right);
        }

        /// <summary>
        /// With a preloaded list, the archive row with the highest id for the resume id is used;
        /// without one, a single Find is run. A found archive gives its own error code, and
        /// otherwise NON_EXISTING_WORKER_RESUME_ID is returned with the id.
        /// </summary>
        private LFFormsException GetExceptionOnWorkerResumeNotFound(string resumeId, IEnumerable<cf_bp_worker_instnc_to_resume_archive> preLoadedList = null)
        {
            cf_bp_worker_instnc_to_resume_archive archive = preLoadedList == null ?
                    (_WebApiContext.WorkerInstanceToResumeArchiveRepository as IEntityRepository<cf_bp_worker_instnc_to_resume_archive>).Find(resumeId) :
                    preLoadedList.OrderByDescending(w => w.id).FirstOrDefault(w => w.resume_id == resumeId);
            if (archive != null)
            {
                FormsErrorCode errorCode = archive.GetErrorCodeForInvalidResume();
                return LFFormsExceptionFactory.Current.NewException(errorCode);
            }
            return LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NON_EXISTING_WORKER_RESUME_ID, resumeId);
        }
        #endregion Edit Tasks
    }
}
