/*
 * An MVC action filter that runs the request through AntiForgeryHelper.ValidateAntiForgery before
 * the action executes.
 */
using E_Forms.Infrastructure.Security;
using System;
using System.Web.Mvc;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Anti Forgery token validation 
    /// </summary>
    public sealed class MVCValidateAntiForgeryTokenAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext");
            }

            // Validation runs before the base call, so the action's own processing only follows if
            // ValidateAntiForgery returns normally.
            AntiForgeryHelper.ValidateAntiForgery(filterContext.HttpContext.Request);
            base.OnActionExecuting(filterContext);
        }
    }
}
