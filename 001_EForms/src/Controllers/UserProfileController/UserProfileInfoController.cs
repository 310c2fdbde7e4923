/*
 * Returns profile details for the signed-in user. It loads the cf_users row for the identity's
 * UserId and maps its columns onto the UserInfo contract, turning numeric flags into booleans.
 */
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using E_Forms.WebApi.Version1.DataContracts;
using QuaraZo.EntityModels;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers.UserProfile
{
    [DataContract(Name = "userInfo")]
    public class UserInfo
    {
        [DataMember(Name = "userName", Order = 0)]
        public string UserName { get; set; }

        [DataMember(Name = "email", Order = 1)]
        public string Email { get; set; }

        /// <summary>
        /// EmitDefaultValue is true, so a false value is still written to the output.
        /// </summary>
        [DataMember(Name = "isDomainAccount", Order = 2, EmitDefaultValue = true)]
        public bool IsDomainAccount { get; set; }

        [DataMember(Name = "isLfAdmin", Order = 3, EmitDefaultValue = true)]
        public bool IsLfAdmin { get; set; }

        [DataMember(Name = "displayName", Order = 4)]
        public string DisplayName { get; set; }
    }

    public class UserProfileInfoController : MainController
    {
        // GET webapi/userprofile/displayname
        [ActionName("DefaultWebApiAction")]
        public UserInfo GetInfo()
        {
            cf_users user = cf_users.GetSingleUserById(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId);

            // is_domainaccount, cast to UserType, gives true for Domain or DomainAdmin and false
            // for any other value. is_lfadmin gives true only when it equals 1, so 0 or 2 both
            // give false.
            return new UserInfo()
            {
                 UserName = user.username, 
                 Email =  user.email, 
                 IsDomainAccount = ((UserType)user.is_domainaccount == UserType.Domain) || ((UserType)user.is_domainaccount == UserType.DomainAdmin), 
                 IsLfAdmin = (user.is_lfadmin == 1), 
                 DisplayName = user.displayname
            };
        }
    }
}
