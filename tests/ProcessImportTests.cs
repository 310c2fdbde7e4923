using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using E_Forms.Handlers;
using E_Forms.Infrastructure;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The import's checks of a process file, as the process export wrote it, against this installation.</summary>
    public class ProcessImportTests : QueryServicesTestBase
    {
        private cf_business_processes Process(int teamId, params string[] stepNames)
        {
            var process = new cf_bp_processes { process_name = "main" + tag, is_global = 1 };
            var bp = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow, unique_id = Guid.NewGuid() };
            bp.cf_bp_processes.Add(process);
            foreach (var name in stepNames)
            {
                process.cf_bp_steps.Add(new cf_bp_steps { name = name, step_type = "userTask", unique_id = Guid.NewGuid(),
                    definition_json = "{\"__type\":\"userTask\",\"id\":\"" + name + "\",\"name\":\"" + name + "\",\"approver\":[{\"tp\":\"u\",\"vl\":\"S-gone" + tag + "\",\"dn\":\"gone\"}]}" });
            }
            if (teamId > 0)
            {
                process.cf_bp_steps.Add(new cf_bp_steps { name = "by team", step_type = "userTask",
                    definition_json = "{\"__type\":\"userTask\",\"id\":\"t\",\"name\":\"by team\",\"teamEnabled\":true,\"teamId\":" + teamId + "}" });
            }
            process.cf_bp_steps.Add(new cf_bp_steps { name = "hook", step_type = "serviceTask", step_sub_type = "webhook", unique_id = Guid.NewGuid(),
                definition_json = "{\"__type\":\"serviceTask\",\"id\":\"hook\",\"name\":\"hook\",\"service\":{\"__type\":\"webhookService\",\"url\":\"not an address\"}}" });
            app.GetPersistenceContext().cf_business_processes.Add(bp);
            app.GetPersistenceContext().SaveChanges();
            return bp;
        }

        /// <summary>The process as the export handler writes it to its file and the import reads it back.</summary>
        private BusinessProcess ExportedFile(cf_business_processes bp)
        {
            var exported = new BusinessProcess { _AppContext = app };
            exported.GetDataFromDb(bp.bp_id, true, bp.cf_bp_processes.ToDictionary(p => p.process_id, p => (List<int>)null), false, true);
            var ms = new MemoryStream();
            new DataContractSerializer(typeof(BusinessProcess)).WriteObject(ms, exported);
            ms.Position = 0;
            return (BusinessProcess)new DataContractSerializer(typeof(BusinessProcess)).ReadObject(ms);
        }

        [Fact]
        public void AnExportedProcessIsCheckedForItsUnknownUsersAndWebhooks()
        {
            var team = Team("team");
            var bp = Process(team.id, "review");
            var viewer = User("viewer", "user", "s");
            var report = new cf_view_profile_by_bp { view_name = "report" + tag, unique_id = Guid.NewGuid() };
            report.cf_business_processes.Add(bp);
            report.cf_view_security.Add(new cf_view_security { user_group_id = viewer.user_id, type = 0 });
            app.GetPersistenceContext().cf_view_profile_by_bp.Add(report);
            app.GetPersistenceContext().SaveChanges();
            var file = ExportedFile(bp);
            Assert.Equal(bp.unique_id, file.UniqueId);
            Assert.Equal("webhook", file.Processes.Single().Steps.Single(s => s.Name == "hook").StepSubtype);

            var users = BusinessProcessValidatorHelper.Instance.GetAllUsersToUpdate(file);
            var gone = users.Item1.Single(u => u.Sid == "S-gone" + tag);
            Assert.Equal("review: " + FormsResource.Properties.Resources.STR_APPROVER, gone.usedPlace.Single());

            var teams = BusinessProcessValidatorHelper.Instance.GetAllTeamsToUpdate(file);
            Assert.Empty(teams.Item1);
            Assert.Equal(1, teams.Item2);
            Assert.Equal(team.id, teams.Item4.Single().Id);

            var webhooks = BusinessProcessValidatorHelper.Instance.GetWebHook(file);
            Assert.Equal("not an address", webhooks.Item1.Single().Url);
            Assert.Equal("hook", webhooks.Item1.Single().TaskNames.Single());
            Assert.Equal(0, webhooks.Item2);

            Assert.Equal(viewer.sid, file.Processes.Single().Reports.Single().Users.Single().vl);
            var reports = BusinessProcessValidatorHelper.Instance.GetReportListToUpdate(file, null);
            Assert.Equal(report.unique_id, reports.Item2.Single().UniqueId);
            Assert.False(reports.Item2.Single().HasMatch);
        }

        [Fact]
        public void InstancesWaitingInAStepTheFileNoLongerHasAreListed()
        {
            var bp = Process(0, "review", "approve");
            var process = bp.cf_bp_processes.Single();
            var approve = process.cf_bp_steps.Single(s => s.name == "approve");
            var main = new cf_bp_main_instances { title = "waiting", status = (int)MainInstanceStatus.Active, cf_user_snapshot = new cf_user_snapshot { username = "u" + tag, sid = "u" + tag } };
            process.cf_bp_main_instances.Add(main);
            app.GetPersistenceContext().SaveChanges();
            app.GetPersistenceContext().cf_bp_worker_instances.Add(new cf_bp_worker_instances { bp_instance_id = main.bp_instance_id, current_process_id = process.process_id, current_step_id = approve.step_id, status = RoutingInstanceStatus.Waiting });
            app.GetPersistenceContext().SaveChanges();
            var file = ExportedFile(bp);
            file.Processes.Single().Steps.RemoveAll(s => s.Name == "approve");

            var http = WebRequest.Begin(null, "http://localhost/Forms/Handlers/BusinessProcessValidator.ashx");
            try
            {
                var missing = BusinessProcessValidatorHelper.Instance.GetMissingSteps(http.Request, bp, file);
                var step = missing.Item1.Single();
                Assert.Equal(main.bp_instance_id, step.InstanceId);
                Assert.Equal("approve", step.StepName);
                Assert.Equal(approve.unique_id, step.StepGuid);
                Assert.Equal("http://localhost/Forms/Home/ProcessMonitoring#/monitoring/instances/all/" + main.bp_instance_id, step.InstanceUrl);
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
