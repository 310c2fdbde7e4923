/*
 * ProcessQueryServicesTestBase builds an unsaved graph for a user: business process, process,
 * user-task step, main instance and worker instance. Each test hangs a form submission and a
 * worker history row on that graph, so one SaveChanges stores it all. The tests then read the
 * submission through SubmissionServices, whose constructor picks the submission fields and payment
 * fields to return. They read it both directly and through the Web API routes, and check the
 * refusals for an outsider and for an unknown id.
 */
using System;
using System.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>Data of the submission and task query-service tests: a process instance of the test's tenant.</summary>
    public abstract class ProcessQueryServicesTestBase : QueryServicesTestBase
    {
        /// <summary>
        /// Finds the user's snapshot row by sid; First throws when none exists.
        /// </summary>
        internal cf_user_snapshot Snapshot(cf_users user) => app.GetPersistenceContext().cf_user_snapshot.First(s => s.sid == user.sid);

        /// <summary>A process instance of the test's tenant started by <paramref name="initiator"/>, waiting at a user task.</summary>
        internal cf_bp_worker_instances Instance(cf_users initiator)
        {
            // Nothing here is saved yet; the graph is stored when a history row that references
            // the worker is added and saved.
            var bp = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow, tenant_id = tenant.tenant_id };
            var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = bp };
            var step = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask", step_sub_type = "none" };
            // The title "order " plus tag is what the Web API test later finds in the response
            // body.
            var instance = new cf_bp_main_instances { cf_bp_processes = process, cf_user_snapshot = Snapshot(initiator), status = 1, title = "order " + tag, start_date = DateTime.UtcNow };
            return new cf_bp_worker_instances { cf_bp_main_instances = instance, cf_bp_steps = step };
        }
    }

    /// <summary>The submission query service over the stand-in database: a submission as its submitter and as another user see it.</summary>
    public class SubmissionServicesTests : ProcessQueryServicesTestBase
    {

        [Fact]
        public void SubmitterSeesTheSubmissionWithTheSelectedFieldsAndItsPayments()
        {
            var submitter = User("submitter", "user", "u");
            var worker = Instance(submitter);
            var crew = Team("crew", Tuple.Create(submitter, TeamAdminRights.None));
            // The payment history is stored as a JSON array with tx-2 first; only tx-1 has a
            // currency.
            var submission = new cf_form_submissions
            {
                cf_user_snapshot = Snapshot(submitter), cf_bp_main_instances = worker.cf_bp_main_instances, action = "Approve", comment = "fine",
                status = 1, priority = 2, ip_address = "192.0.2.7", date_created = DateTime.UtcNow, unique_id = Guid.NewGuid(),
                cf_payment_history = "[{\"transactionId\":\"tx-2\",\"amount\":30.0,\"date\":\"2026-02-01T10:00:00Z\"},{\"transactionId\":\"tx-1\",\"amount\":12.5,\"currency\":\"USD\",\"date\":\"2026-01-01T10:00:00Z\"}]"
            };
            var db = app.GetPersistenceContext();
            // The history row ties the submission to the worker and to crew, the submitter's team;
            // saving it also stores the instance, step, process and submission.
            db.cf_bp_worker_instance_history.Add(new cf_bp_worker_instance_history
            {
                cf_bp_worker_instances = worker, cf_bp_steps = worker.cf_bp_steps, submission = submission, team = crew,
                start_date = DateTime.UtcNow.AddHours(-1), finish_date = DateTime.UtcNow, task_first_assigned_date = DateTime.UtcNow
            });
            app.UserRepository.AddTimeZoneBySID(submitter.sid, "UTC");
            db.SaveChanges();
            var ctx = SignIn(submitter);

            // The third and fifth arguments list the submission and payment fields to return.
            // Fields outside the selection, such as the IP address, read "__NA", and with payments
            // "none" the payment list stays null.
            var dc = new SubmissionServices(ctx, "all", "id,action,comment,priority,status,createdBy", "none", "").Get(ctx, submission.submission_id);
            Assert.Equal(submission.submission_id, dc.Id);
            Assert.Equal("Approve", dc.Action);
            Assert.Equal("fine", dc.Comment);
            Assert.Equal((byte)2, dc.Priority);
            Assert.Equal((SubmissionStatus)1, dc.Status);
            Assert.Equal(submitter.sid, dc.CreatedBy.Sid);
            Assert.Equal("__NA", dc.IpAddress);
            Assert.Null(dc.paymentHistory);

            // With paymentHistory selected and payment fields transactionId and amount, tx-1 comes
            // back first, the reverse of the stored order. Its currency and the unselected action
            // both read "__NA".
            var paid = new SubmissionServices(ctx, "all", "id,paymentHistory", "all", "transactionId,amount").Get(ctx, submission.submission_id);
            Assert.Equal(new[] { "tx-1", "tx-2" }, paid.paymentHistory.Select(p => p.TransactionId).ToArray());
            Assert.Equal(12.5m, paid.paymentHistory[0].Amount);
            Assert.Equal("__NA", paid.paymentHistory[0].Currency);
            Assert.Equal("__NA", paid.Action);

            // In the list overload the signed-in submitter sees exactly this one submission, and
            // TotalCount agrees.
            var listed = new SubmissionServices(ctx, "all", "id,action", "none", "").Get(ctx, 10, 0, "date_completed_des", "", "", "", "", "", "", "", "", false, "");
            Assert.Equal(new[] { submission.submission_id }, listed.SubmissionsDCList.Select(s => s.Id).ToArray());
            Assert.Equal(1, listed.TotalCount);
            // Selecting stepExecution returns the history row saved above, identified by its
            // history_id.
            Assert.Equal(submission.worker_instance_history.Single().history_id, new SubmissionServices(ctx, "all", "id,stepExecution", "none", "").Get(ctx, submission.submission_id).WorkerInstanceHistory.HistoryId);
        }

        [Fact]
        public async System.Threading.Tasks.Task TheWebApiAnswersWithTheSubmission()
        {
            var submitter = User("submitter", "user", "u");
            var worker = Instance(submitter);
            var submission = new cf_form_submissions
            {
                cf_user_snapshot = Snapshot(submitter), cf_bp_main_instances = worker.cf_bp_main_instances, action = "Submit", comment = "via api", status = 1, form_id = 7,
                date_created = DateTime.UtcNow, unique_id = Guid.NewGuid()
            };
            var db = app.GetPersistenceContext();
            db.cf_bp_worker_instance_history.Add(new cf_bp_worker_instance_history
            {
                cf_bp_worker_instances = worker, cf_bp_steps = worker.cf_bp_steps, submission = submission, team = Team("crew", Tuple.Create(submitter, TeamAdminRights.None)),
                start_date = DateTime.UtcNow, finish_date = DateTime.UtcNow, task_first_assigned_date = DateTime.UtcNow
            });
            app.UserRepository.AddTimeZoneBySID(submitter.sid, "UTC");
            db.SaveChanges();
            SignIn(submitter);

            // The Web API is configured as the application registers it and served in memory by
            // HttpServer, so HttpClient calls reach the controllers without a network.
            var config = new System.Web.Http.HttpConfiguration();
            E_Forms.MvcApplication.RegisterWebApi(config);
            config.EnsureInitialized();
            using (var client = new System.Net.Http.HttpClient(new System.Web.Http.HttpServer(config)))
            {
                // The v2 route returns the submission as JSON with its instance nested. The checks
                // match fragments of the body, and the body is the failure message if the status
                // is not a success.
                var response = await client.GetAsync("http://localhost/webapi/v2/submission/" + submission.submission_id);
                string body = await response.Content.ReadAsStringAsync();
                Assert.True(response.IsSuccessStatusCode, body);
                Assert.Contains("\"id\":" + submission.submission_id, body);
                Assert.Contains("\"comment\":\"via api\"", body);
                Assert.Contains("\"instance\":{\"id\":" + worker.cf_bp_main_instances.bp_instance_id, body);
                Assert.Contains("\"title\":\"order " + tag + "\"", body);
            }
        }

        [Fact]
        public void UnknownSubmissionAndAnotherTeamsSubmissionAreRefused()
        {
            var submitter = User("submitter", "user", "u");
            var stranger = User("stranger", "user", "u");
            var worker = Instance(submitter);
            var submission = new cf_form_submissions
            {
                cf_user_snapshot = Snapshot(submitter), cf_bp_main_instances = worker.cf_bp_main_instances, action = "Submit", status = 1,
                date_created = DateTime.UtcNow, unique_id = Guid.NewGuid()
            };
            var db = app.GetPersistenceContext();
            db.cf_bp_worker_instance_history.Add(new cf_bp_worker_instance_history
            {
                cf_bp_worker_instances = worker, cf_bp_steps = worker.cf_bp_steps, submission = submission, team = Team("crew", Tuple.Create(submitter, TeamAdminRights.None)),
                start_date = DateTime.UtcNow, finish_date = DateTime.UtcNow, task_first_assigned_date = DateTime.UtcNow
            });
            db.SaveChanges();

            // The stranger belongs to no team on the submission's history, so reading it is
            // refused with SUBMISSION_REVEAL_DENIED.
            var ctx = SignIn(stranger);
            var services = new SubmissionServices(ctx, "all", "id", "none", "");
            var denied = Assert.Throws<LFFormsException>(() => services.Get(ctx, submission.submission_id));
            Assert.Equal(FormsErrorCode.SUBMISSION_REVEAL_DENIED, denied.GetErrorCode());
            // int.MaxValue matches no submission and gives SPECIFIED_ENTITY_NOT_FOUND instead.
            var missing = Assert.Throws<LFFormsException>(() => services.Get(ctx, int.MaxValue));
            Assert.Equal(FormsErrorCode.SPECIFIED_ENTITY_NOT_FOUND, missing.GetErrorCode());
        }
    }
}
