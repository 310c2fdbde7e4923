using System.Web;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The e-mail addresses of accounts by name, as the API's user operations look them up: the found ones, and the names without one.</summary>
    public class LfFormsAccountHelperTests : QueryServicesTestBase
    {
        [Fact]
        public void TheAddressesFoundAndTheNamesWithoutOneAreTold()
        {
            cf_users mailed = User("mailed", "user", "u"), unmailed = User("unmailed", "user", "u");
            mailed.email = "mailed-" + tag + "@localhost";
            app.GetPersistenceContext().SaveChanges();
            // A context of its own for the request, placed in the request's items under its type's
            // full name (314), so the helper reads through it.
            var requestApp = new E_Forms.Infrastructure.FormsAppContext();
            requestApp.GetPersistenceContext().cf_users.Local.Clear();
            // a hosted request: looking the names up reads System.Web's configuration
            HostedRequest.Run(() =>
            {
                HttpContext.Current = new HttpContext(new HostedRequest("User/Email", "", new System.IO.StringWriter()))
                {
                    User = new System.Security.Principal.GenericPrincipal(new ObnevioIdentity(mailed.username, "code", mailed.sid, tenant.tenant_id, mailed.user_id), new string[0])
                };
                HttpContext.Current.Items["E_Forms.Infrastructure.FormsAppContext"] = requestApp;
                // Three names: one with an address, one without, and one that is no user.
                UserEmailDetails details = LfFormsAccountHelper.Current.GetEmailDetailsByName(new[] { mailed.username, unmailed.username, "nobody" + tag });
                Assert.Equal(new[] { mailed.email }, details.EmailAddressList);
                // Both the user without an address and the unknown name are listed, in the order
                // given.
                Assert.Equal(new[] { unmailed.username, "nobody" + tag }, details.UserWithNoEmailAddressFoundList);
            });
        }
    }
}
