using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;

namespace E_Forms.Controllers
{
    public partial class BusinessProcessController
    {
        /// <summary>Lets only a system administrator manage the participants and the users' roles.</summary>
        private void CheckAuthority()
        {
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.SystemAdmin))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }
        }
    }
}
