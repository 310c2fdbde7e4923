/*
 * Holds the user's instances. The constructor copies the identity's tenant ID and name into
 * private fields.
 */
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels.EntityViewModel;

namespace E_Forms.Models.ViewModels.Form
{
    public class MyInstances :UserViewBase
    {
        private int _tenantId;
        private string _user;

        public MyInstances(ObnevioIdentity Identity)
        {
            _tenantId = Identity.TenantId;
            _user = Identity.Name;
        }
    }
}
