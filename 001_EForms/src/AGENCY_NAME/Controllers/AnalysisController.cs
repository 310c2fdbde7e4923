using System.Web.Mvc;
using E_Forms.Models.ViewModels;

namespace E_Forms.Controllers
{
  public class AnalysisController : _MasterController
  {
    /// <summary>
    /// Displays metrics for the Forms
    /// </summary>
    /// <returns>Action Result</returns>
    public ActionResult Metrics()
    {
      // The view gets an empty model, so no data comes through it.
      return View(new EmptyViewModel());
    }
  }
}
