using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;

namespace E_Forms.Controllers
{
    // The same CheckAuthority stands in the class's other partial file src/FieldEngineer/BusinessProcessController.cs
    // (left out: it waits for many types; it asks for FormsSystemRole.GlobalAdministrator): delete this file when that one builds.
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
