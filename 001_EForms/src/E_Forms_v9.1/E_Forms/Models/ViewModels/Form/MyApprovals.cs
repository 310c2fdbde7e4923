/*
 * Holds the user's approvals. At construction it copies the identity's tenant ID and name into
 * private fields, and a null identity throws.
 */
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels.EntityViewModel;

namespace E_Forms.Models.ViewModels.Form
{
    public class MyApprovals : UserViewBase
    {
        private int _tenantId;
        private string _user;

        public MyApprovals(ObnevioIdentity Identity)
        {
            _tenantId = Identity.TenantId;
            _user = Identity.Name;
        }
    }
}
