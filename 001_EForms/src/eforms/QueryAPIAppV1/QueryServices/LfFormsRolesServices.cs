using System.Collections.Generic;
using System.Linq;
using E_Forms.Infrastructure.Security;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class LfFormsRolesServices
    {
        private static readonly object locker = new object();

        /// <summary>
        /// Internal, so code outside this assembly obtains the instance through Current.
        /// </summary>
        internal LfFormsRolesServices()
        {

        }

        private static LfFormsRolesServices _LfFormsRolesServices { get; set; }

        /// <summary>
        /// Returns the current instance of the LfFormsRolesServices
        /// </summary>
        public static LfFormsRolesServices Current
        {
            get
            {
                // The first check skips the lock once the instance exists, so later reads cost no
                // locking.
                if (_LfFormsRolesServices == null)
                {
                    lock (locker)
                    {
                        // Checked again inside the lock so two threads that both passed the first
                        // check still create only one instance.
                        if (_LfFormsRolesServices == null)
                        {
                            _LfFormsRolesServices = new LfFormsRolesServices();
                        }
                    }
                }
                return _LfFormsRolesServices;
            }
        }

        /// <summary>
        /// Indicates whether the user (as current logon user) is belongs to the specific role + scope for a given business process
        /// </summary>
        /// <param name="role">The role</param>
        /// <param name="businessProcessId">The business process Id</param>
        /// <param name="scope">The scope</param>
        public virtual bool IsUserInRole(FormsBusinessProcessRole role, int businessProcessId, TenantScope scope = TenantScope.All)
        {
            // Delegates to LfFormsRoles.Current; scope defaults to TenantScope.All when the caller
            // omits it.
            return LfFormsRoles.Current.IsUserInRole(role, businessProcessId, scope);
        }

        /// <summary>
        /// Returns the list of business process Ids from the business process that the user has the role
        /// </summary>
        public virtual List<int> BusinessProcessesThatHasRole(FormsBusinessProcessRole role)
        {
            return LfFormsRoles.Current.BusinessProcessesThatHasRole(role);
        }
    }
}
