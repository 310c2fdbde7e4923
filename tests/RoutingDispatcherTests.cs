/*
 * Builds a process with a start event linked by one transition to a user task, plus a submission
 * by a new user. It runs the routing engine's synchronous start inside a FormsTaskFactory task
 * typed to RoutingEngineAppContext, then reads what it wrote through a separate context. The
 * checks cover the main instance: it is active, titled from the business process name and its own
 * id, and linked back to the submission. They also cover the two worker instances chained in step
 * order, their history rows, and the resume row of the waiting task.
 */
using System;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The routing engine starts a process from its trigger form's submission: start event, then a user task that waits.</summary>
    public class RoutingDispatcherTests : QueryServicesTestBase
    {
        [Fact]
        public void RoutesASubmissionFromTheStartEventToAWaitingUserTask()
        {
            var initiator = User("initiator", "user", "u");
            var db = app.GetPersistenceContext();
            // The business process name is what the instance title is built from, as asserted
            // further down.
            var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, is_activated = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow } };
            var start = new cf_bp_steps { name = "start", cf_bp_processes = process, step_type = "startEvent", is_firststep = 1, definition_json = "{\"__type\":\"startEvent\"}" };
            var review = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask", definition_json = "{\"__type\":\"userTask\",\"name\":\"Review\"}" };
            db.cf_bp_steps.Add(start);
            db.cf_bp_steps.Add(review);
            var submission = new cf_submissions { date_created = DateTime.UtcNow, unique_id = Guid.NewGuid(), cf_user_snapshot = db.cf_user_snapshot.First(s => s.sid == initiator.sid) };
            db.cf_submissions.Add(submission);
            // This first SaveChanges assigns the step ids, and the transition row is built from
            // those ids, so it can only be added after it.
            db.SaveChanges();
            db.cf_bp_transitions.Add(new cf_bp_transitions { process_id = process.process_id, source_step_id = start.step_id, target_step_id = review.step_id });
            db.SaveChanges();

            RoutingResponseParameters response = null;
            // Wait blocks until the routing run ends, so the reads below see everything it wrote.
            FormsTaskFactory.StartNew<RoutingEngineAppContext>(() =>
            {
                response = new RoutingEngineService().StartRouting_Sync(new RoutingRequestParameters
                {
                    ProcessId = process.process_id, CurrentLogonUser = initiator.user_id, LastSubmissionId = submission.submission_id, FormsHost = "http://forms"
                });
            }).Wait();

            // A fresh context reads the rows as stored rather than the entities already tracked by
            // db.
            using (var check = StandInDatabase.Context())
            {
                var instance = check.cf_bp_main_instances.Single(m => m.process_id == process.process_id);
                Assert.Equal((int)MainInstanceStatus.Active, instance.status);
                // The title is the name, a dash and the instance id; with instance id 42 it reads
                // "bp<tag> - 42".
                Assert.Equal("bp" + tag + " - " + instance.bp_instance_id, instance.title);
                Assert.Equal(instance.bp_instance_id, check.cf_submissions.Single(s => s.submission_id == submission.submission_id).bp_instance_id);

                // Ordering by instance_id gives creation order: the start event's worker first,
                // then the user task's.
                var workers = check.cf_bp_worker_instances.Where(w => w.bp_instance_id == instance.bp_instance_id).OrderBy(w => w.instance_id).ToList();
                Assert.Equal(new[] { start.step_id, review.step_id }, workers.Select(w => w.current_step_id));
                Assert.Equal(RoutingInstanceStatus.Done, workers[0].status);
                Assert.Equal(RoutingInstanceStatus.ApprovalPending, workers[1].status);
                // The user task's worker points back at the start event's worker as its
                // predecessor.
                Assert.Equal(workers[0].instance_id, workers[1].cf_bp_worker_instances_prev.instance_id);

                var history = check.cf_bp_worker_instance_history.Where(h => h.cf_bp_worker_instances.bp_instance_id == instance.bp_instance_id).OrderBy(h => h.history_id).ToList();
                // One history row per worker: the start event's row is completed, carries the
                // submission and has a finish date, while the task's row stays open.
                Assert.Equal(new[] { "complete", "waiting" }, history.Select(h => h.status.Trim()));
                Assert.Equal(submission.submission_id, history[0].submission_id);
                Assert.NotNull(history[0].finish_date);
                Assert.Null(history[1].finish_date);

                int taskInstanceId = workers[1].instance_id;
                // The waiting task has exactly one resume row, and its step name comes from the
                // definition's "Review", not from the step row's name "review".
                var task = check.cf_bp_worker_instnc_to_resume.Single(r => r.worker_instance_id == taskInstanceId);
                Assert.Equal("Review", task.step_name);
            }
            // The engine's own success flag is checked last, after the stored state.
            Assert.True(response.ActionSuccess);
        }
    }
}
