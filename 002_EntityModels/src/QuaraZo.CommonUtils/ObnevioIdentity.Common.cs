using System.Security.Principal;

namespace QuaraZo.CommonUtils
{
    public partial class ObnevioIdentity : CommonIdentity
    {
        /// <summary>The principal's identity as an ObnevioIdentity: its own when it is one, else one named after it (no SID); none without a principal.</summary>
        public static ObnevioIdentity CreateCommonIdentity(IPrincipal principal)
        {
            if (principal == null || principal.Identity == null)
            {
                return null;
            }
            return principal.Identity as ObnevioIdentity ?? new ObnevioIdentity(principal.Identity.Name, null, null);
        }
    }
}
