namespace E_Forms.WebApi.Version2.Controllers
{
    /// <summary>
    /// The WebApi-version-2 version of HelperController with no functional changes.
    /// </summary>
    public class HelperController : Version1.Controllers.HelperController
    {

    }
}
