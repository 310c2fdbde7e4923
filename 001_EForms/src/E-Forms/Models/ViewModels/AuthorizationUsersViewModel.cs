/*
 * Loads, for the user authorization view, a list of accounts together with role names as a JSON
 * array. Each method fills ObnevioMembershipAccountList from LfFormsAccount, reads the names of
 * one role_type from cf_roles into FormRoles, and sets IsSystemRole to match the type read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace E_Forms.Models.ViewModels
{
    public class AuthorizationUsersViewModel : BaseViewModel
    {
        // Get list of spLF users, or list of all users

        public List<Infrastructure.Security.LfFormsAccount> ObnevioMembershipAccountList { get; set; }
        /// <summary>
        /// This is a JSON array of role names produced by JavaScriptSerializer, ready to embed in a
        /// page.
        /// </summary>
        public string FormRoles { get; set; }
        public bool IsSystemRole { get; set; }

        public void GetAllAccountsAndFormRole() 
        {
            ObnevioMembershipAccountList = Infrastructure.Security.LfFormsAccount.GetAllTrustedAccounts();
            // _DB belongs to the base class; the using statement disposes that context when the
            // block ends.
            using (_DB = new QuaraZo.EntityModels.FormsEntities())
            {
				string[] roles = _DB.cf_roles.Where(r => r.role_type == "b").Select(r=>r.role_name).ToArray(); // b - form role
				System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
				FormRoles = js.Serialize(roles);
            }
            IsSystemRole = false;
        }

        /// <summary>
        /// This works like GetAllAccountsAndFormRole but starts from the named user accounts
        /// instead of all trusted accounts.
        /// </summary>
        public void GetNamedUsersAndFormRole()
        {
            ObnevioMembershipAccountList = Infrastructure.Security.LfFormsAccount.GetNamedUserAccounts();
			using (_DB = new QuaraZo.EntityModels.FormsEntities())
			{
				string[] roles = _DB.cf_roles.Where(r => r.role_type == "b").Select(r=>r.role_name).ToArray(); // b - form role
				System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
				FormRoles = js.Serialize(roles);
			}
            IsSystemRole = false;
        }

        /// <summary>
        /// Pairs all trusted accounts with the system roles (role_type s), and is the only method
        /// here that sets IsSystemRole to true.
        /// </summary>
        public void GetAllAccountsAndSystemRole()
        {
            ObnevioMembershipAccountList = Infrastructure.Security.LfFormsAccount.GetAllTrustedAccounts();
            using (_DB = new QuaraZo.EntityModels.FormsEntities())
            {
				string[] roles = _DB.cf_roles.Where(r => r.role_type == "s").Select(r=>r.role_name).ToArray(); // s - system role
				System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
				FormRoles = js.Serialize(roles);
            }

            IsSystemRole = true;
        }
    }
}
