/*
 * Builds the model for a form's thank-you page: the message wrapped as raw HTML, form values
 * loaded through the base model, and a theme logo when ThemeId is positive. A second constructor
 * reads the message from a StartEvent and also keeps the event.
 */
using E_Forms;
using E_Forms.Classes;
using QuaraZo.Routing;
using System.IO;
using System.Web.Mvc;

namespace E_Forms.Models.ViewModels.Form
{
    public class Thanks : _BaseFormModel
    {
        public MvcHtmlString ThankYouMsg { get; set; }
        public MvcHtmlString LogoHtml { get; set; }
        public StartEvent StartEvent { get; set; }
        public string IframeFormRedirectUrl { get; set; }

        public Thanks(int formId, string myThankYouMsg, UrlHelper urlHelper) : base(urlHelper)
        {
            FormId = formId;
            ThankYouMsg = MvcHtmlString.Create(myThankYouMsg);

            PopulateFormValues(0);

            if (this.ThemeId > 0)
            {
                // Needs a live request, since HttpContext.Current is null outside one.
                string appPath = System.Web.HttpContext.Current.Request.ApplicationPath;
                this.LogoHtml = MvcHtmlString.Create(FormGenerator.GenerateLogo(appPath, this.ThemeId.ToString(), "").ToString());
            }
        }

        public Thanks(int formId, StartEvent se, UrlHelper urlHelper) : this(formId, se.MsgContent, urlHelper)
        {
            StartEvent = se;
        }
    }
}
