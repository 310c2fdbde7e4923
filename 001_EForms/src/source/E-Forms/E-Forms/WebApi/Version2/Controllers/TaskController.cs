namespace E_Forms.WebApi.Version2.Controllers
{
    /// <summary>
    /// The WebApi-version-2 version of TaskController with no functional changes.
    /// </summary>
    public class TaskController : Version1.Controllers.TaskController
    {
    }
}
