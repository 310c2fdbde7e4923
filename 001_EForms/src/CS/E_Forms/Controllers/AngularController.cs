/*
 * Serves the Manage view with an empty view model for the client-side management pages.
 */
using E_Forms.Models.ViewModels;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public class AngularController : _MasterController
    {
        public ActionResult Manage()
        {
            EmptyViewModel emptyModel = new EmptyViewModel();
            return View("Manage", emptyModel);
        }
    }
}
