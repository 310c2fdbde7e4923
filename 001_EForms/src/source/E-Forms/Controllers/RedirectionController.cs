/*
 * Sends the client to the URL that routing builds from the given controller and action names.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public class RedirectionController : _MasterController
    {
        public RedirectionController()
        {
           
        }

        public ActionResult Redirect(string newcontroller, string newaction)
        {
            return Redirect(Url.Action(newaction, newcontroller));
        }
    }
}
