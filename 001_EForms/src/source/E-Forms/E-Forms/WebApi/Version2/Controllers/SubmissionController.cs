namespace E_Forms.WebApi.Version2.Controllers
{
    /// <summary>
    /// The WebApi-version-2 version of SubmissionController with no functional changes.
    /// </summary>
    public class SubmissionController : Version1.Controllers.SubmissionController
    {
    }
}
