using E_Forms.Infrastructure;
using QuaraZo.EntityModels.Repositories;

namespace E_Forms.Controllers
{
    /// <summary>
    /// The repositories of the current request's application context, which the controllers read and write through.
    /// </summary>
    public abstract partial class _MasterController
    {
        protected IBusinessProcessRepository _BusinessRepo
        {
            get { return FormsAppContext.Current.BusinessProcessRepository; }
        }

        protected IUserRepository _UserRepo
        {
            get { return FormsAppContext.Current.UserRepository; }
        }

        protected IFormRepository _FormRepo
        {
            get { return FormsAppContext.Current.FormRepository; }
        }

        protected IOptionRepository _OptionRepo
        {
            get { return FormsAppContext.Current.OptionRepository; }
        }
    }
}
