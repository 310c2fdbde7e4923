/*
 * Stores a user's grouping or sorting choice for a page. The posted GroupByParams select which
 * profile setter runs, keyed by the caller's SID, and the change is then committed.
 */
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using E_Forms.WebApi.Version1.DataContracts;
using QuaraZo.EntityModels;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers.UserProfile
{
    [DataContract(Name = "groupByParams", Namespace = "")]
    public class GroupByParams
    {
        [DataMember(Name = "groupby", Order = 0)]
        public string GroupBy { get; set; }

        [DataMember(Name = "page", Order = 1)]
        public string PageName { get; set; }

        public GroupByParams()
        {
        }
    }

    public class UserProfileGroupByController : MainController
    {
        // POST webapi/userprofile/groupby
        [ActionName("DefaultWebApiAction")]
        public int PostGroupBy(GroupByParams p)
        {
            // Page names must match exactly. Any other value, including null, skips both setters,
            // yet the commit still runs and 0 is returned.
            switch (p.PageName)
            {
                case "MyTasks":
                    cf_user_profile.SetMyTaskGroupBy(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.Current.User.Identity).SID, p.GroupBy);
                    break;

                case "Manage":
                    // For the Manage page, the same groupby value is stored through the sort-by
                    // setter.
                    cf_user_profile.SetManageSortBy(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.Current.User.Identity).SID, p.GroupBy);
                    break;
            }

            FormsAppContext.Current.Commit();

            return 0;
        }
    }
}
