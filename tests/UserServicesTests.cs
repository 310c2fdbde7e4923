using System;
using System.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>The user query service over the stand-in database: listing (filter, sort, paging, count, fields), limited rights, errors.</summary>
    public class UserServicesTests : QueryServicesTestBase
    {
        private static UserServices Services(WebApiContext ctx, string fields = "all") =>
            new UserServices(ctx, "all", fields, "none", "", "none", "", "none", "", "show");

        [Fact]
        public void ListsActiveUsersOfTheTenantFilteredSortedPaged()
        {
            var viewer = User("viewer", "user", "u");
            var ann = User("ann", "user", "u");
            var bob = User("bob", "user", "u");
            var gone = User("gone", "user", "u");
            gone.is_activated = 0;
            Team("desk", Tuple.Create(bob, QuaraZo.EntityModels.TeamAdminRights.None));
            var services = Services(SignIn(viewer), "id,fullName,email");

            var page = services.Get(tag, "", "", null, 2, 0, "name_asc");
            Assert.Equal(new[] { "ann" + tag, "bob" + tag }, page.UserDCList.Select(u => u.FullName).ToArray());
            Assert.Equal(3, page.TotalCount);
            Assert.Equal("__NA", page.UserDCList[0].Sid);
            Assert.Equal(new[] { "viewer" + tag }, services.Get(tag, "", "", null, 2, 2, "name_asc").UserDCList.Select(u => u.FullName).ToArray());
            Assert.Equal("viewer" + tag, services.Get(tag, "", "", null, 1, 0, "name_des").UserDCList.Single().FullName);
            var desk = app.GetPersistenceContext().team.Single(t => t.name == "desk" + tag).id;
            Assert.Equal(bob.user_id, services.Get(tag, "", desk.ToString(), null, 10, 0, "name_asc").UserDCList.Single().ID);
        }

        [Fact]
        public void UnknownOrDeactivatedUserIsRefusedAndAParticipantSeesLimitedFields()
        {
            var viewer = User("viewer", "user", "u");
            var participant = User("participant", "participant", "p", kind: 3);
            var ann = User("ann", "user", "u");
            ann.email = "ann@example.org";
            var gone = User("gone", "user", "u");
            gone.is_activated = 0;
            app.GetPersistenceContext().SaveChanges();

            Assert.Equal("ann@example.org", Services(SignIn(viewer)).Get(ann.sid, null).Email);
            Assert.Equal("__NA", Services(SignIn(participant)).Get(ann.sid, null).Email);
            Assert.Equal("ann" + tag, Services(SignIn(participant)).Get(ann.sid, null).FullName);
            var unknown = Assert.Throws<LFFormsException>(() => Services(SignIn(viewer)).Get("no-such-sid" + tag, null));
            Assert.Equal(FormsErrorCode.UserSid1NotFound, unknown.GetErrorCode());
            var deactivated = Assert.Throws<LFFormsException>(() => Services(SignIn(viewer)).Get(gone.sid, null));
            Assert.Equal(FormsErrorCode.AccountIsDeactivated, deactivated.GetErrorCode());
        }
    }
}
