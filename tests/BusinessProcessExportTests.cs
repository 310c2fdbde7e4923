/*
 * Builds a business process whose main process has one review step, under the tenant and tag
 * supplied by QueryServicesTestBase. It checks three things. A BusinessProcess filled from the
 * database survives a DataContractSerializer round trip with its processes, steps and accounts.
 * ProcessInstanceExport writes a CSV of only the instances a status filter keeps, and refuses
 * Excel. BusinessProcessController refuses to cancel an instance for a user with no right on the
 * process, and also refuses a 501-character reason.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Web;
using E_Forms.Controllers;
using FormsModel.SharedContracts;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>A business process as the process export writes it, the routing engine's instance export, and the instances' cancel.</summary>
    public class BusinessProcessExportTests : QueryServicesTestBase
    {
        /// <summary>
        /// Attaches each given instance to the main process and links it to a new tagged user
        /// snapshot. The whole graph is then saved with one SaveChanges.
        /// </summary>
        private cf_business_processes Process(params cf_bp_main_instances[] instances)
        {
            var process = new cf_bp_processes { process_name = "main" + tag, is_global = 1 };
            var bp = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow };
            bp.cf_bp_processes.Add(process);
            process.cf_bp_steps.Add(new cf_bp_steps { name = "review", step_type = "userTask", definition_json = "{}" });
            foreach (var instance in instances)
            {
                process.cf_bp_main_instances.Add(instance);
                instance.cf_user_snapshot = new cf_user_snapshot { username = "u" + tag, sid = "u" + tag };
            }
            app.GetPersistenceContext().cf_business_processes.Add(bp);
            app.GetPersistenceContext().SaveChanges();
            return bp;
        }

        [Fact]
        public void ExportedProcessReadsBackWithItsProcessesStepsAndAccessRights()
        {
            var bp = Process();
            var exported = new BusinessProcess { _AppContext = app };
            // The dictionary holds one entry per process id, each with a null list.
            exported.GetDataFromDb(bp.bp_id, true, bp.cf_bp_processes.ToDictionary(p => p.process_id, p => (System.Collections.Generic.List<int>)null), false, true);
            // The account list is set by hand from a view row, giving the round trip a group with
            // a Sid, IsGroup and a RoleId to carry.
            exported.UserGroupsInRoleList = new UserGroupInRoleList { new UserGroupInRole().WriteDataToDb(new cf_v_user_group_in_role { Sid = "g" + tag, Name = "Group", IsGroup = true, RoleId = 7 }) };

            var ms = new MemoryStream();
            new DataContractSerializer(typeof(BusinessProcess)).WriteObject(ms, exported);
            // WriteObject leaves the stream at its end, so it must be rewound before ReadObject.
            ms.Position = 0;
            var read = (BusinessProcess)new DataContractSerializer(typeof(BusinessProcess)).ReadObject(ms);

            Assert.Equal("bp" + tag, read.Name);
            Assert.Equal("review", read.Processes.Single().Steps.Single().Name);
            var account = read.UserGroupsInRoleList.Single();
            Assert.Equal("g" + tag, account.Sid);
            Assert.True(account.IsGroup);
            // GetDataFromDb copies the account back into a view row, and the test checks the row
            // through its Sid.
            Assert.Equal("g" + tag, account.GetDataFromDb(new cf_v_user_group_in_role()).Sid);
        }

        [Fact]
        public void InstanceExportWritesTheInstancesTheFilterKeeps()
        {
            // The comma in the first title exercises CSV quoting. Only this Completed instance
            // should pass the status filter.
            var bp = Process(new cf_bp_main_instances { title = "done, signed", status = (int)MainInstanceStatus.Completed, start_date = new DateTime(2026, 1, 2, 3, 4, 5) },
                new cf_bp_main_instances { title = "running", status = (int)MainInstanceStatus.Active });

            string path = new ProcessInstanceExport(app).Export(new ReportingExportParameters
            {
                BpId = bp.bp_id, DataType = ExportDataType.BPInstance, FileType = ExportFileType.Csv, Filter = "{\"status\":\"Completed\"}"
            });

            var lines = File.ReadAllLines(path);
            // The file should hold a header line and one data row, because the Active instance is
            // left out.
            Assert.Equal(2, lines.Length);
            Assert.StartsWith(bp.cf_bp_processes.Single().cf_bp_main_instances.First().bp_instance_id + ",\"done, signed\",", lines[1]);
            // The status is written by name, followed by the snapshot's username and the start
            // date in yyyy-MM-dd HH:mm:ss form.
            Assert.Contains(",Completed,u" + tag + ",2026-01-02 03:04:05", lines[1]);
            // Excel output is expected to throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new ProcessInstanceExport(app).Export(new ReportingExportParameters { BpId = bp.bp_id, FileType = ExportFileType.Excel }));
        }

        [Fact]
        public void CancellingInstancesOfAProcessTheUserHoldsNoRightOnIsRefused()
        {
            var bp = Process(new cf_bp_main_instances { title = "running", status = (int)MainInstanceStatus.Active });
            var user = User("plain", "user", "u");
            // WebRequest.Begin sets up a request for this user. The finally block clears
            // HttpContext.Current so that later tests do not inherit it.
            var http = WebRequest.Begin(new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id));
            try
            {
                var controller = new BusinessProcessController();
                // The controller gets a ControllerContext wrapping that request.
                controller.ControllerContext = new System.Web.Mvc.ControllerContext(new HttpContextWrapper(http), new System.Web.Routing.RouteData(), controller);
                int instanceId = bp.cf_bp_processes.Single().cf_bp_main_instances.Single().bp_instance_id;
                var refused = Assert.Throws<LFFormsException>(() => controller.CancelProcessInstance(new[] { instanceId }, "stop"));
                // The error code marks the failure as a permission refusal rather than any other
                // failure.
                Assert.Equal(FormsErrorCode.InstanceProcessPermissionError, refused.GetErrorCode());
                // A reason of 501 characters is refused as well.
                Assert.Throws<LFFormsException>(() => controller.CancelProcessInstance(new[] { instanceId }, new string('x', 501)));
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
