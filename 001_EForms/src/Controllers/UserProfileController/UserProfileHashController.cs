/*
 * Saves and reads a per-page hash string in the signed-in user's profile, keyed by the identity's
 * SID and the page name. The POST commits the change, while the GET only reads.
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
    /// <summary>
    /// No Namespace is set on this contract, unlike GroupByParams, so the serializer uses its
    /// default namespace.
    /// </summary>
    [DataContract(Name = "hashParams")]
    public class HashParams
    {
        [DataMember(Name = "hash", Order = 0)]
        public string Hash { get; set; }

        [DataMember(Name = "page", Order = 1)]
        public string PageName { get; set; }

        public HashParams()
        {
        }
    }

    public class UserProfileHashController : MainController
    {
        // POST webapi/userprofile/hash
        [ActionName("DefaultWebApiAction")]
        public int PostHash(HashParams p)
        {
            cf_user_profile.SetHash(FormsAppContext.Current, ((ObnevioIdentity)(HttpContext.Current.User.Identity)).SID, p.PageName, p.Hash);
            FormsAppContext.Current.Commit();

            return 0;
        }

        // GET webapi/userprofile/hash
        [ActionName("DefaultWebApiAction")]
        public string GetHash([FromUri] HashParams p)
        {
            return cf_user_profile.GetHash(FormsAppContext.Current, ((ObnevioIdentity)(HttpContext.Current.User.Identity)).SID, p.PageName);
        }
    }
}
