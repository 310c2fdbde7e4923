/*
 * Adds extra search paths to the Razor engine for both views and partial views:
 * Views/Shared/{controller}/{view}, then Views/Shared/Authorization/{view}.
 */
using System.Linq;
using System.Web.Mvc;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Setup mvcViewEngine to search the specified shared view heirrachy.
    /// </summary>
    public class LfFormsRazorViewEngine : RazorViewEngine
    {
        public LfFormsRazorViewEngine() : base()
        {
            // Concat places these after the built-in formats, so the default locations are still
            // searched first; {0} is the view name and {1} the controller name.
            ViewLocationFormats = ViewLocationFormats.Concat(
                new string[]
                {
                    "~/Views/Shared/{1}/{0}.cshtml",
                    "~/Views/Shared/Authorization/{0}.cshtml"
                }).ToArray();
            PartialViewLocationFormats = PartialViewLocationFormats.Concat(
                new string[]
                {
                    "~/Views/Shared/{1}/{0}.cshtml",
                    "~/Views/Shared/Authorization/{0}.cshtml"
                }).ToArray();
        }
    }
}
