/*
 * Returns the rules of a form, which FormModel loads by id, either as the model of a view or as
 * JSON, depending on the format argument.
 */
using System;
using System.Web.Mvc;
using QuaraZo.EntityModels;
using E_Forms.Models.ViewModels.Design;

namespace E_Forms.Controllers
{
    public class ApiController : _MasterController
    {

        public ActionResult Rules(String format,String formId)
        {
            FormModel formModel = new FormModel(int.Parse(formId));
            String xmlStr = formModel.GetRules(formId);
            // The format must not be null or Equals throws, and formId must parse as an integer.
            // Any other format renders the view with no model.
            if (format.Equals("xml"))
            {
                return View((object)xmlStr); // the rules are the model; a string alone would name the view
            }
            else if (format.Equals("js"))
            {
                return Json(xmlStr, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return View();
            }
        }

    }
}
