/*
 * Declares a Web API controller deriving from MainController with no members of its own.
 */
namespace E_Forms.WebApi.Version1.Controllers
{
    public class WorkerHistoryController: MainController
    {
    }
}
