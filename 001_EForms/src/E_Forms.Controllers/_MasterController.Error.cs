using System.Web.Mvc;
using FormsResource.Properties;
using QuaraZo.CommonUtils.Exceptions;

namespace E_Forms.Controllers
{
    /// <summary>
    /// The error page the controllers answer with (and the action of the route Home/Error/{errorCode}, where the handlers
    /// redirect): "403" no permission, "404" nothing there, "LF" and a number the message of that FormsErrorCode.
    /// </summary>
    public abstract partial class _MasterController
    {
        public ViewResult Error(string errorCode)
        {
            Models.ViewModels.Error model;
            int code;
            if (errorCode == "403")
            {
                Response.StatusCode = 403;
                model = new Models.ViewModels.Error(Resources.STR_NO_AUTH_LINE1, Resources.STR_NO_AUTH_LINE2, log: false);
            }
            else if (errorCode == "404")
            {
                Response.StatusCode = 404;
                model = new Models.ViewModels.Error(Resources.STR_REQUESTED_FORM_NOTEXIST_LINE1, Resources.STR_REQUESTED_FORM_NOTEXIST_LINE2, log: false);
            }
            else if (errorCode != null && errorCode.StartsWith("LF") && int.TryParse(errorCode.Substring(2), out code))
            {
                model = new Models.ViewModels.Error(LFFormsExceptionFactory.Current.GetErrorMessageFromCode((FormsErrorCode)code), "", log: false);
            }
            else
            {
                model = new Models.ViewModels.Error(errorCode ?? "", "", log: false);
            }
            Response.TrySkipIisCustomErrors = true;
            return View("Error", model);
        }
    }
}
