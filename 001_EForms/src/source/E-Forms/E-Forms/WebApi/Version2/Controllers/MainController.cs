namespace E_Forms.WebApi.Version2.Controllers
{
    /// <summary>
    /// The WebApi-version-2 version of MainController with no functional changes.
    /// </summary>
    public class MainController : Version1.Controllers.MainController
    {
    }
}
