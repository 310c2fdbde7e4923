/*
 * Serves the offline cache manifest for loading a form. The files listed depend on whether the
 * FormId refers to a modern form, and the localization script and two image folders are added
 * after that. The lists must be filled before Initiate runs, because Initiate only reads them.
 */
using E_Forms.Classes;
using System;
using System.Reflection;
using System.Web;
using System.Web.Optimization;

namespace Offline
{
    public class FormLoad : OfflineHandler, System.Web.IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            PopulateResources(context);
            Initiate(context);
        }

        private void PopulateResources(HttpContext context)
        {
            string formIdValue = context.Request["FormId"];

            // A form counts as modern only when FormId parses as an integer and the repository
            // reports the ModernForm type for it.
            if (IsModernForm(formIdValue))
            {
                var files = FormLoadRequiredFiles.GetModernFormFiles();

                foreach (FormLoadRequiredFiles.LoadFileInfo file in files)
                {
                    this.cacheResources.Add(Scripts.Url(file.path).ToString());
                }
            }
            else
            {
                int tenantId = 0;
                // If TenantId is missing or not numeric, TryParse leaves tenantId at 0.
                int.TryParse(context.Request["TenantId"], out tenantId);

                var files = FormLoadRequiredFiles.Files(null, tenantId);

                foreach (FormLoadRequiredFiles.LoadFileInfo file in files)
                {
                    this.cacheResources.Add(Scripts.Url(file.path).ToString());
                }
            }

            AdditionalResources(context);
        }

        private bool IsModernForm(string formIdString)
        {
            if (string.IsNullOrEmpty(formIdString))
            {
                return false;
            }

            int formId;

            if (!int.TryParse(formIdString, out formId))
            {
                return false;
            }

            return E_Forms.Infrastructure.FormsAppContext.Current.FormRepository.GetFormTypeByFormId(formId) == QuaraZo.EntityModels.FormType.ModernForm;
        }

        private void AdditionalResources(HttpContext context)
        {
            // Encoding keeps characters such as & or spaces in the language value from breaking
            // the query string.
            string language = HttpUtility.UrlEncode(context.Request["Language"]);
            var helper = new WebCommonCtrls.AssemblyHelper(Assembly.GetExecutingAssembly());
            // The version parameter changes this URL on each new build, so a stale cached script
            // is not reused.
            this.cacheResources.Add(Scripts.Url($"~/handlers/LocalizationScript.ashx?lang={language}.js&v={helper.FileVersion}").ToString());

            string rootFolder = "img";
            // BaseDirectory usually ends with a path separator, so this gives a path such as
            // ...\img, and "img" is also the folder name used to trim each file path.
            ProcessDirectory(AppDomain.CurrentDomain.BaseDirectory + rootFolder, rootFolder);

            rootFolder = @"Content\themes\base\images";
            ProcessDirectory(AppDomain.CurrentDomain.BaseDirectory + rootFolder, rootFolder);
        }

        public bool IsReusable
        {
            get
            {
                // The resource lists are instance fields that keep growing, so each request needs
                // a fresh handler instance.
                return false;
            }
        }
    }
}
