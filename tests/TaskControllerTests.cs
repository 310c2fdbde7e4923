/*
 * Each test builds a process of start event, user task and end event, starts it with the routing
 * engine, and drives the task through the application's Web API in memory. Send does the driving:
 * it signs the user in, sets up a System.Web HttpContext holding a FormsAppContext, and registers
 * the API routes without the anti-forgery filter. The fields process and review carry the last
 * process and task step built by Start into the checks. Results are read through fresh contexts
 * from StandInDatabase.Context(). The routing engine is run directly wherever a test needs the
 * task resumed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using E_Forms;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tasks' jobs through the Web API as the web application routes it (task, workerresume): the routing engine gives
    /// the started instance's task to its approvers, who find it in their task list, claim, release and approve it; a
    /// process's data admin changes its priority, due date and approvers; drafts are renamed. The anti-forgery check is
    /// left out (WebApiTests has it).
    /// </summary>
    public class TaskControllerTests : QueryServicesTestBase
    {
        private cf_bp_processes process;
        private cf_bp_steps review;

        /// <summary>
        /// Returns the response status and its body text, or an empty string when the response has
        /// no content.
        /// </summary>
        private Tuple<HttpStatusCode, string> Send(cf_users user, HttpMethod method, string url, string json = null)
        {
            SignIn(user);
            var context = new FormsAppContext();
            // Runs one query, so the new context has reached its database before any request uses
            // it.
            context.GetPersistenceContext().cf_tenants.Any();
            // HttpRuntime reads the application's virtual path from the AppDomain data
            // ".appVPath"; "/" places the application at the root.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            Assert.NotNull(E_Forms.Infrastructure.Security.FormsSessionManager.Sessions);
            // Controllers reached in memory still see a System.Web HttpContext for the same URL,
            // with the thread's current principal as its user.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/" + url, ""), new HttpResponse(new StringWriter())) { User = Thread.CurrentPrincipal };
            // The FormsAppContext that queried the database above goes into the request's Items
            // under its type's full name.
            HttpContext.Current.Items["E_Forms.Infrastructure.FormsAppContext"] = context;
            var config = new HttpConfiguration();
            MvcApplication.RegisterWebApi(config);
            // ToList copies the matching filters first, because removing items from config.Filters
            // while enumerating it would throw.
            config.Filters.Where(f => f.Instance is WebApiValidateAntiForgeryTokenAttribute).ToList().ForEach(f => config.Filters.Remove(f.Instance));
            config.EnsureInitialized();
            try
            {
                using (var client = new HttpClient(new HttpServer(config)))
                {
                    var request = new HttpRequestMessage(method, "http://localhost/" + url) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
                    // .Result blocks until the in-memory server answers, which keeps Send
                    // synchronous.
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    return Tuple.Create(response.StatusCode, response.Content == null ? "" : response.Content.ReadAsStringAsync().Result);
                }
            }
            finally
            {
                // The finally block clears HttpContext.Current, even when the call throws, so no
                // later test runs under this request.
                HttpContext.Current = null;
            }
        }

        /// <summary>A started instance (its initiator <paramref name="approver"/>) of a process start, review (its approver
        /// <paramref name="approver"/>, or the team <paramref name="teamId"/>), end; waiting at its review.</summary>
        private cf_bp_main_instances Start(cf_users approver, int? teamId = null)
        {
            var db = app.GetPersistenceContext();
            // This overwrites the process field, so checks made after Start refer to the process
            // built here.
            process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, is_activated = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, is_activated = 1, pm_date_updated = DateTime.UtcNow } };
            var start = new cf_bp_steps { name = "start", cf_bp_processes = process, step_type = "startEvent", is_firststep = 1, definition_json = "{\"__type\":\"startEvent\"}" };
            // The approver entry is "t" with the team id when teamId is given, otherwise "u" with
            // the approver's sid. The task also defines Approve and Reject buttons, the actions an
            // approval may name.
            review = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask", definition_json = "{\"__type\":\"userTask\",\"name\":\"Review\",\"approver\":[{\"tp\":\"" + (teamId.HasValue ? "t" : "u") + "\",\"vl\":\"" + (teamId?.ToString() ?? approver.sid)
                + "\"}],\"approveBtnSelected\":true,\"approveBtn\":\"Approve\",\"rejectBtnSelected\":true,\"rejectBtn\":\"Reject\"}" };
            var end = new cf_bp_steps { name = "end", cf_bp_processes = process, step_type = "endEvent", definition_json = "{\"__type\":\"endEvent\"}" };
            db.cf_bp_steps.AddRange(new[] { start, review, end });
            // The review step is mapped to a new form of this test.
            db.cf_bp_step_form_mapping.Add(new cf_bp_step_form_mapping { cf_bp_steps = review, cf_forms = new cf_forms { name = "form" + tag, date_created = DateTime.UtcNow } });
            var submission = new cf_submissions { date_created = DateTime.UtcNow, unique_id = Guid.NewGuid(), cf_user_snapshot = db.cf_user_snapshot.First(s => s.sid == approver.sid) };
            db.cf_submissions.Add(submission);
            // Saved before the transitions, which are built from the step ids and the process id
            // this assigns.
            db.SaveChanges();
            db.cf_bp_transitions.Add(new cf_bp_transitions { process_id = process.process_id, source_step_id = start.step_id, target_step_id = review.step_id });
            db.cf_bp_transitions.Add(new cf_bp_transitions { process_id = process.process_id, source_step_id = review.step_id, target_step_id = end.step_id });
            db.SaveChanges();
            // Wait makes sure the instance and its waiting task exist before Single reads them.
            FormsTaskFactory.StartNew<RoutingEngineAppContext>(() => new RoutingEngineService().StartRouting_Sync(new RoutingRequestParameters
            {
                ProcessId = process.process_id, CurrentLogonUser = approver.user_id, LastSubmissionId = submission.submission_id, FormsHost = "http://forms"
            })).Wait();
            // Single assumes this freshly built process has exactly one instance.
            return StandInDatabase.Context().cf_bp_main_instances.Single(m => m.process_id == process.process_id);
        }

        [Fact]
        public void TheApproverListsTheStartedInstancesTaskAndApprovesIt()
        {
            var approver = User("approver", "user", "u");
            var other = User("other", "user", "u");
            var instance = Start(approver);
            // The waiting task has one resume row, and its resume_id is what the task endpoints
            // take.
            string resumeId = StandInDatabase.Context().cf_bp_worker_instnc_to_resume.Single(r => r.cf_bp_worker_instances.bp_instance_id == instance.bp_instance_id).resume_id;

            // The approver's list, asking only for resumeId and stepName, includes the task, while
            // the other user's list counts none.
            var list = Send(approver, HttpMethod.Get, "webapi/v1/workerresume?filterByTaskOwner=&workerResume_fields=resumeId,stepName");
            Assert.Contains("\"resumeId\":\"" + resumeId + "\"", list.Item2);
            Assert.Contains("\"totalCount\":0", Send(other, HttpMethod.Get, "webapi/v1/workerresume?filterByTaskOwner=").Item2);

            // a button the task does not have is refused; the approval (any case) is recorded as the task's answer by its approver
            // and handed to the routing engine service, which the tests do not run (the program's start does: README)
            string approve(string action) => "{\"resumeIds\":\"" + resumeId + "\",\"action\":\"" + action + "\"}";
            // "Maybe" matches neither button, so the v2 route answers 400 and no answer row is
            // written.
            var refused = Send(approver, HttpMethod.Post, "webapi/v2/task/PreDirectApproval", approve("Maybe"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.Item1);
            Assert.False(StandInDatabase.Context().email_approval_to_resume.Any(a => a.resume_id == resumeId));
            // The v1 route accepts "approve" in lower case, and the answer row below keeps the
            // button's own spelling, "Approve".
            var approved = Send(approver, HttpMethod.Post, "webapi/v1/task/PreDirectApproval", approve("approve"));
            Assert.Contains("RoutingEngineServiceProxy", approved.Item2);
            // The approval call writes exactly one answer row for the resume id, with the approver
            // as action_by.
            var answer = StandInDatabase.Context().email_approval_to_resume.Single(a => a.resume_id == resumeId);
            Assert.Equal("Approve", answer.action_name);
            Assert.Equal(approver.user_id, answer.action_by);

            // the routing engine, handed that answer as the approval hands it, resumes the task: the instance moves on to its end
            var task = StandInDatabase.Context().cf_bp_worker_instnc_to_resume.Single(r => r.resume_id == resumeId);
            FormsTaskFactory.StartNew<RoutingEngineAppContext>(() => new RoutingEngineService().StartRouting_Sync(new RoutingRequestParameters
            {
                ProcessWorkerInstanceId = task.worker_instance_id, MainProcessInstanceId = instance.bp_instance_id, CurrentStepId = review.step_id, CurrentLogonUser = approver.user_id,
                ProcessDataSet = new SubmissionDataSet { HeaderData = new SubmissionHeaderData { UserId = approver.user_id, Action = answer.action_name, SubmissionUniqueId = Guid.NewGuid().ToString(), CreationDate = DateTime.UtcNow }, AttributeDataSet = new SubmissionAttributeData[0] }
            })).Wait();
            using (var check = StandInDatabase.Context())
            {
                // A completed instance with no resume row left shows that the engine followed
                // review's transition to the end event.
                Assert.Equal((int)MainInstanceStatus.Completed, check.cf_bp_main_instances.Single(m => m.bp_instance_id == instance.bp_instance_id).status);
                Assert.False(check.cf_bp_worker_instnc_to_resume.Any(r => r.resume_id == resumeId));
            }
        }

        [Fact]
        public void TheRoutingEngineKeepsTheApproversSubmissionOfTheTaskWithItsValuesInPlaceOfTheTasksDraft()
        {
            var approver = User("approver", "user", "u");
            var instance = Start(approver);
            var db = app.GetPersistenceContext();
            // A number variable Days, with its member and entity, receives the value of the
            // approval below.
            var variable = db.cf_bp_dataset.Add(new cf_bp_dataset { attribute_name = "Days", attribute_type = "number", process_id = process.process_id, member = new member { name = "Days", parent_entity = new entity { name = "e" + tag, @namespace = "ns" } } });
            // the approver saved the task's form as a draft, as Submit does: its values kept with it, the task's draft set
            var task = db.cf_bp_worker_instnc_to_resume.Single(r => r.cf_bp_worker_instances.bp_instance_id == instance.bp_instance_id);
            // Assigning cf_submissions fills the task's draft_id on save, which the approval's
            // header and the checks then read.
            task.cf_submissions = new cf_form_submissions { action = "Save", status = 1, step_id = review.step_id, process_id = process.process_id, date_created = DateTime.UtcNow, draft_email = "", draft_contains = "{}",
                cf_user_snapshot = db.cf_user_snapshot.First(s => s.sid == approver.sid) };
            db.SaveChanges();

            // then approves it with a changed value: the web application hands the routing engine the draft's id in the header
            FormsTaskFactory.StartNew<RoutingEngineAppContext>(() => new RoutingEngineService().StartRouting_Sync(new RoutingRequestParameters
            {
                ProcessWorkerInstanceId = task.worker_instance_id, MainProcessInstanceId = instance.bp_instance_id, CurrentStepId = review.step_id, CurrentLogonUser = approver.user_id,
                ProcessDataSet = new SubmissionDataSet { HeaderData = new SubmissionHeaderData { SubmissionId = task.draft_id.Value, UserId = approver.user_id, Action = "Approve", Comment = "ok", SubmissionUniqueId = Guid.NewGuid().ToString(), CreationDate = DateTime.UtcNow },
                    AttributeDataSet = new[] { new SubmissionAttributeData { AttributeId = variable.attribute_id, Value = "7" } } }
            })).Wait();
            // The engine updated the draft's own row rather than adding a new one, so everything
            // is looked up by task.draft_id.
            using (var check = StandInDatabase.Context())
            {
                var submission = check.cf_submissions.OfType<cf_form_submissions>().Single(s => s.submission_id == task.draft_id);
                // Compared as one array: status 2, the approval's action and comment, the
                // approver's username as created_by, the instance id, and draft_contains cleared
                // to null.
                Assert.Equal(new object[] { 2, "Approve", "ok", approver.username, instance.bp_instance_id, null }, new object[] { submission.status, submission.action, submission.comment, submission.created_by, submission.bp_instance_id, submission.draft_contains });
                // The value "7" is stored in cf_bp_data against that same submission.
                Assert.Equal("7", check.cf_bp_data.Single(d => d.submission_id == submission.submission_id).value);
                // The review step's single history row points at that submission.
                Assert.Equal(submission.submission_id, check.cf_bp_worker_instance_history.Single(h => h.step_id == review.step_id).submission_id);
            }
        }

        [Fact]
        public void ATeamMemberClaimsTheTeamsTaskWhichNoOtherMayThenClaimAndReleasesIt()
        {
            var first = User("first", "user", "u");
            var second = User("second", "user", "u");
            var team = Team("team", Tuple.Create(first, TeamAdminRights.None), Tuple.Create(second, TeamAdminRights.None));
            // Both members get Manager rights, saved before Start hands the task to the team.
            team.team_member.ToList().ForEach(m => m.member_rights = TeamMemberRights.Manager);
            app.GetPersistenceContext().SaveChanges();
            var instance = Start(first, team.id);
            string resumeId = StandInDatabase.Context().cf_bp_worker_instnc_to_resume.Single(r => r.cf_bp_worker_instances.bp_instance_id == instance.bp_instance_id).resume_id;
            // Each call re-reads the row with its owner snapshot loaded, so it shows the latest
            // change made through the API.
            Func<cf_bp_worker_instnc_to_resume> task = () => StandInDatabase.Context().cf_bp_worker_instnc_to_resume.Include("task_owner_snapshot").Single(r => r.resume_id == resumeId);

            // The resume id is padded with spaces and is still accepted: the claimer becomes owner
            // and the status turns UNDER_REVIEW.
            var claimed = Send(first, HttpMethod.Post, "webapi/v1/task/ClaimTasks", "{\"string\":\" " + resumeId + " \"}");
            Assert.True(claimed.Item1 == HttpStatusCode.OK, claimed.Item2);
            Assert.Equal(first.sid, task().task_owner_snapshot.sid);
            Assert.Equal(WorkerInstanceToResumeStatus.UNDER_REVIEW, task().status);
            // A second claim by the other member fails, and the body carries TASK_NOT_ASSIGNED.
            Assert.Contains("TASK_NOT_ASSIGNED", Send(second, HttpMethod.Post, "webapi/v1/task/ClaimTasks", "{\"string\":\"" + resumeId + "\"}").Item2);

            // Releasing with keepDraft false clears the owner and returns the status to ASSIGNED.
            var released = Send(first, HttpMethod.Post, "webapi/v1/task/ReleaseTasks", "{\"string\":\"" + resumeId + "\",\"keepDraft\":false}");
            Assert.True(released.Item1 == HttpStatusCode.OK, released.Item2);
            Assert.Null(task().task_owner_snapshot);
            Assert.Equal(WorkerInstanceToResumeStatus.ASSIGNED, task().status);
        }

        [Fact]
        public void AProcessDataAdminChangesTheTasksPriorityAndDueDateAndReassignsIt()
        {
            var approver = User("approver", "user", "u");
            var manager = User("manager", "user", "u");
            var other = User("other", "user", "u");
            var instance = Start(approver);
            var db = app.GetPersistenceContext();
            // Reuses a data admin role of type "b" when one exists, otherwise adds it, and grants
            // it to manager for this process's business process.
            var role = db.cf_roles.FirstOrDefault(r => r.lowered_role_name == "data admin" && r.role_type == "b") ?? db.cf_roles.Add(new cf_roles { role_name = "data admin", lowered_role_name = "data admin", role_type = "b" });
            db.cf_users_in_role.Add(new cf_users_in_role { cf_users = manager, bizprocess_applied = process.bp_id.Value, cf_roles = role, date_updated = DateTime.UtcNow });
            db.SaveChanges();
            string resumeId = StandInDatabase.Context().cf_bp_worker_instnc_to_resume.Single(r => r.cf_bp_worker_instances.bp_instance_id == instance.bp_instance_id).resume_id;
            Func<cf_bp_worker_instnc_to_resume> task = () => StandInDatabase.Context().cf_bp_worker_instnc_to_resume.Include("task_owner_snapshot").Single(r => r.resume_id == resumeId);

            // Setting the priority to 3 as data admin succeeds, and the stored current_priority
            // shows it.
            Assert.Equal(HttpStatusCode.OK, Send(manager, HttpMethod.Post, "webapi/v1/task/EditTaskPriority", "{\"resumeIds\":\"" + resumeId + "\",\"priority\":3}").Item1);
            Assert.Equal(3, task().current_priority);
            // the approver may not; a due date gone by is refused
            Assert.NotEqual(HttpStatusCode.OK, Send(approver, HttpMethod.Post, "webapi/v1/task/EditTaskPriority", "{\"resumeIds\":\"" + resumeId + "\",\"priority\":1}").Item1);
            Assert.Equal(3, task().current_priority);
            // A due date long past is refused. One three days ahead, written in the "yyyy-MM-dd
            // HH:mm" form, is accepted and stored.
            Assert.NotEqual(HttpStatusCode.OK, Send(manager, HttpMethod.Post, "webapi/v1/task/EditTaskDueDate", "{\"resumeIds\":\"" + resumeId + "\",\"dueDate\":\"2001-01-01 10:00\"}").Item1);
            string due = DateTime.UtcNow.AddDays(3).ToString("yyyy-MM-dd HH:mm");
            Assert.Equal(HttpStatusCode.OK, Send(manager, HttpMethod.Post, "webapi/v1/task/EditTaskDueDate", "{\"resumeIds\":\"" + resumeId + "\",\"dueDate\":\"" + due + "\"}").Item1);
            Assert.NotNull(task().due_date);

            // Reassigning by user id makes other the owner, and the task then appears in other's
            // list and no longer in the approver's.
            var reassigned = Send(manager, HttpMethod.Post, "webapi/v1/task/ReassignTask", "{\"resumeIds\":\"" + resumeId + "\",\"Comment\":\"yours\",\"approvers\":[{\"userId\":" + other.user_id + "}]}");
            Assert.True(reassigned.Item1 == HttpStatusCode.OK, reassigned.Item2);
            Assert.Equal(other.sid, task().task_owner_snapshot.sid);
            Assert.Contains(resumeId, Send(other, HttpMethod.Get, "webapi/v1/workerresume?filterByTaskOwner=").Item2);
            Assert.DoesNotContain(resumeId, Send(approver, HttpMethod.Get, "webapi/v1/workerresume?filterByTaskOwner=").Item2);
        }

        [Fact]
        public void DraftsAreRenamedAndAnIdThatIsNoDraftFails()
        {
            var user = User("drafter", "user", "u");
            var db = app.GetPersistenceContext();
            // A draft owned by the user, named "old", to be renamed through the API.
            var draft = new cf_form_submissions { IsDraft = true, draft_name = "old", date_created = DateTime.UtcNow, unique_id = Guid.NewGuid(), cf_user_snapshot = db.cf_user_snapshot.First(s => s.sid == user.sid) };
            db.cf_submissions.Add(draft);
            db.SaveChanges();

            // One real draft id and -1 in one call: the call still answers 200 with a result per
            // id, -1 reported unsuccessful, and the real draft renamed.
            var renamed = Send(user, HttpMethod.Post, "webapi/v1/task/RenameDraft", "{\"submissionIds\":[" + draft.submission_id + ",-1],\"draftName\":\"new\"}");
            Assert.Equal(HttpStatusCode.OK, renamed.Item1);
            Assert.Contains("\"submissionId\":-1,\"variableId\":0,\"isSuccess\":false", renamed.Item2);
            Assert.Equal("new", StandInDatabase.Context().cf_submissions.OfType<cf_form_submissions>().Single(s => s.submission_id == draft.submission_id).draft_name);
        }
    }
}
