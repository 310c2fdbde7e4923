/*
 * Begins a web request as an identity with a random sid, so the profile row found later belongs to
 * this run only. It then posts a MyTasks grouping and a Manage sort through
 * UserProfileGroupByController. It clears HttpContext.Current and reads the profile by sid from a
 * new context. The MyTasks value lands in mytask_groupby and the Manage value in manage_sortby.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using E_Forms.WebApi.Version1.Controllers.UserProfile;
using QuaraZo.CommonUtils;
using Xunit;

namespace Tests
{
    /// <summary>The signed-in user's page settings, posted to the user profile Web API.</summary>
    public class UserProfileTests
    {
        [Fact]
        public void TheGroupingOfMyTasksAndTheSortOfManageAreKeptForTheUser()
        {
            string sid = "S-1-6-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            WebRequest.Begin(new ObnevioIdentity("someone", "code", sid));

            var controller = new UserProfileGroupByController();
            controller.PostGroupBy(new GroupByParams { PageName = "MyTasks", GroupBy = "process" });
            controller.PostGroupBy(new GroupByParams { PageName = "Manage", GroupBy = "date_des" });
            HttpContext.Current = null;

            var profile = new TestAppContext().GetPersistenceContext().cf_user_profile.Single(p => p.sid == sid);
            Assert.Equal("process", profile.mytask_groupby);
            Assert.Equal("date_des", profile.manage_sortby);
        }
    }
}
