using System.Security.Principal;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The identity of a signed-in user as the form pages and the session variables read it (the SID and the
    /// authentication code of its session); <see cref="ObnevioIdentity"/> is one, and
    /// <see cref="ObnevioIdentity.CreateCommonIdentity"/> gives it for a principal. The first commit names it without an I.
    /// </summary>
    public interface CommonIdentity : IIdentity
    {
        string SID { get; }

        string AuthenticationCode { get; }
    }
}
