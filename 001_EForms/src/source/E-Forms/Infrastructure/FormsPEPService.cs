/*
 * Records usage events through LfPEPHelper into a database file under the site's PEP folder. The
 * constructor makes sure the folder exists and initializes the helper with that database and a new
 * random cache path per instance. Events cover business-process template data and the browser type
 * per action. Dispose tears the helper down and logs any failure rather than throwing.
 */
using System.IO;
using System.Web;
using QuaraZo.CommonUtils;
using System.Diagnostics;
using WebCommonCtrls;

namespace E_Forms.Infrastructure
{
    public class FormsPEPService : IPEPService
    {
        private const string BPTemplateEvent = "BPTemplate";
        /// <summary>
        /// Resolved when the instance is created, so construction needs a current HTTP request;
        /// without one, HttpContext.Current is null and this throws.
        /// </summary>
        private string FORMS_PEP_PATH = HttpContext.Current.Server.MapPath("~/PEP/");
        private string FORMS_PEP_DB_PATH = HttpContext.Current.Server.MapPath("~/PEP/forms.db");

        public FormsPEPService()
        {
            _Initialize();
        }

        private void _Initialize()
        {
            if (!Directory.Exists(FORMS_PEP_PATH))
            {
                Directory.CreateDirectory(FORMS_PEP_PATH);
            }
            // GetRandomFileName gives each instance its own cache path inside the PEP folder.
            var tempcachepath = Path.Combine(FORMS_PEP_PATH, Path.GetRandomFileName());
            LfPEPHelper.Initialize(FORMS_PEP_DB_PATH, tempcachepath);
        }

        public void CollectBPTemplateData(string bpCreationTemplate)
        {
            LogEvent(BPTemplateEvent, bpCreationTemplate);
        }

        public void GetBrowserUsage(string actionName, HttpBrowserCapabilitiesBase browser)
        {
            if (browser != null)
            {
                // An action named "Edit" is logged as event "Action_Edit" with the browser type as
                // data; a null browser logs nothing.
                LogEvent(string.Format("Action_{0}", actionName), browser.Type);
            }
        }

        private void LogEvent(string eventId, string data)
        {
            LfPEPHelper.LogEvent(eventId, data);
        }
    
        public void Dispose()
        {
            try
            {
                LfPEPHelper.Destroy();
            }
            catch (System.Exception exc)
            {
                Logger.TryLogException("QuaraZo", exc, EventLogEntryType.Error);
            }
        }
    }
}
