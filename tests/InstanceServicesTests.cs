/*
 * Stores one active instance of a process. It has one waiting worker instance on the review step,
 * which carries two history rows, one complete and one running. It then reads the instance back
 * through InstanceServices.Get with the initiator's signed-in context. The constructor's strings
 * choose which fields and related sets come back. The checks cover the instance's fields, its
 * current step name, the worker with its step, and only the running history row. Reading an
 * unknown id throws.
 */
using System;
using System.Linq;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>The instance query service over the stand-in database: one instance with its worker instances, and an unknown id.</summary>
    public class InstanceServicesTests : QueryServicesTestBase
    {
        [Fact]
        public void GetsAnInstanceWithItsWorkerInstancesAndFailsOnAnUnknownId()
        {
            var initiator = User("initiator", "user", "u");
            var ctx = SignIn(initiator);
            var db = app.GetPersistenceContext();
            app.UserRepository.AddTimeZoneBySID(initiator.sid, "UTC");
            var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow } };
            var step = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask" };
            var instance = new cf_bp_main_instances
            {
                cf_bp_processes = process, cf_user_snapshot = db.cf_user_snapshot.First(s => s.sid == initiator.sid),
                status = (int)MainInstanceStatus.Active, title = "order " + tag, start_date = DateTime.UtcNow.AddHours(-3)
            };
            var worker = new cf_bp_worker_instances { cf_bp_main_instances = instance, cf_bp_steps = step, status = RoutingInstanceStatus.Waiting, update_date = DateTime.UtcNow.AddHours(-1) };
            var crew = Team("crew");
            // The two rows differ only in status, so the "running" history mode has one row to
            // keep and one to drop.
            foreach (var status in new[] { "complete", "running" })
            {
                worker.cf_bp_worker_instance_history.Add(new cf_bp_worker_instance_history { cf_bp_steps = step, status = status, team = crew, start_date = DateTime.UtcNow, task_first_assigned_date = DateTime.UtcNow });
            }
            db.cf_bp_worker_instances.Add(worker);
            db.SaveChanges();

            // the worker instances with their step and their running step executions (the listing's "running" mode)
            var services = new InstanceServices("id,title,status,bpName,initiator,startDate,currentStepNames", "", "", "", "", "", "", "all", "instanceId,status,currentStepId",
                "running", "historyId,status", "all", "id,name", "none", "", "none", "", "");
            // Get reads the instance by its id and returns a data contract shaped by the
            // constructor's field lists and modes.
            MainInstanceDC dc = services.Get(ctx, instance.bp_instance_id);

            Assert.Equal(instance.bp_instance_id, dc.ID);
            Assert.Equal("order " + tag, dc.Title);
            Assert.Equal("bp" + tag, dc.BPName);
            Assert.Equal((int)MainInstanceStatus.Active, dc.Status);
            Assert.Equal(initiator.sid, dc.Initiator.Sid);
            Assert.NotNull(dc.StartDate);
            // The only worker instance waits on the review step, so that is the single current
            // step name.
            Assert.Equal(new[] { "review" }, dc.CurrentStepNames);
            var workerDC = Assert.Single(dc.WorkerInstances);
            Assert.Equal((int)RoutingInstanceStatus.Waiting, workerDC.Status);
            Assert.Equal(step.step_id, workerDC.CurrentStepId);
            Assert.Equal("review", workerDC.Step.Name);
            // Of the two history rows, only the running one is returned.
            Assert.Equal("running", Assert.Single(workerDC.WorkerInstanceHistories).Status);

            // the first commit reads the instance by its id and goes on without a check
            Assert.Throws<NullReferenceException>(() => services.Get(ctx, -7));
        }
    }
}
