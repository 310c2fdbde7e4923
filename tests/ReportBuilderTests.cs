using System;
using System.Linq;
using E_Forms.Models.ViewModels.BusinessProcess;
using QuaraZo.CommonUtils;
using Xunit;

namespace Tests
{
    /// <summary>The instance list of a business process (BPInstanceModel) and the custom report builder (BPResultViewController).</summary>
    public class ReportBuilderTests : DashboardTestBase
    {
        [Fact]
        public void InstanceListPagesTheProcessInstancesSortedWithTheUsersRights()
        {
            var user = Viewer("lister");
            ProcessRole(user, "data admin");
            foreach (var title in new[] { "b", "c", "a" })
            {
                Instance(title, DateTime.UtcNow, user);
            }
            HostedRequest.Run(() =>
            {
                WebRequest.Begin(new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id));
                var model = new BPInstanceModel(bp.bp_id, 0, 1, 2, "", "title", true, "UTC");
                var list = string.Join(",", model.BPListGeneralInfoJsStrings());
                Assert.Equal(new[] { "a" + tag, "b" + tag }, model.BPList.Select(i => i.title));
                Assert.Contains("\"pagingInfo\":{\"totalPage\":2,\"totalCount\":3}", list);
                var info = model.BPInfo(user.sid, user.username).ToString();
                Assert.Contains("\"isAdmin\":true", info);
                Assert.Contains("\"canDeleteInstances\":false", info);
                Assert.Contains("\"forms\":[]", info);
            });
        }
    }
}
