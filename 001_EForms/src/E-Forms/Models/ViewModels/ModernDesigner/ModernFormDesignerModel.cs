using System.Linq;
using System.Web;

namespace E_Forms.Models.ViewModels.ModernDesigner
{
    /// <summary>
    /// Model for rendering the modern forms designer.
    /// </summary>
    public class ModernFormDesignerModel
    {
        /// <summary>
        /// The ids are not checked; zero or negative values are written into the URLs as given.
        /// </summary>
        public ModernFormDesignerModel(int formId, int bpId, int pId, string processUtcOffset)
        {
            FormId = formId;
            BusinessProcessId = bpId;
            ProcessId = pId;
            ProcessUtfOffset = processUtcOffset;
            // This must run after the ids are assigned, because every id-based URL reads these
            // properties. Called earlier, each URL would embed 0.
            ConstructUrls();
        }

        /// <summary>
        /// Gets form id of current form to be open in designer.
        /// </summary>
        public int FormId { get; private set; }

        /// <summary>
        /// Gets business process id to which current form belongs.
        /// </summary>
        public int BusinessProcessId { get; private set; }

        /// <summary>
        /// Gets process id to which current form belongs.
        /// </summary>
        public int ProcessId { get; private set; }

        /// <summary>
        /// Gets url for retrieving all forms within current process.
        /// </summary>
        public string GetAllFormsInProcessUrl { get; private set; }

        /// <summary>
        /// Gets url for creating new classic form under current process.
        /// </summary>
        public string CreateClassicFormUrl { get; private set; }

        /// <summary>
        /// Gets url for updating process from page.
        /// </summary>
        public string UpdateProcessUrl { get; private set; }

        /// <summary>
        /// Gets url for redirecting to report page for current business process.
        /// </summary>
        public string ReportUrl { get; private set; }

        /// <summary>
        /// Gets url for redirecting to monitor page for current business process.
        /// </summary>
        public string MonitorUrl { get; private set; }

        /// <summary>
        /// Gets url for redirecting to process modeler for current business process.
        /// </summary>
        public string ProcessModelerUrl { get; private set; }

        /// <summary>
        /// Gets retrieving process level variables
        /// </summary>
        public string VariableManagementUrl { get; private set; }

        /// <summary>
        /// Gets url for redirecting to access right page for current business process.
        /// </summary>
        public string AccessRightUrl { get; private set; }

        /// <summary>
        /// Gets url for redirecting to process option page for current business process.
        /// </summary>
        public string ProcessOptionUrl { get; private set; }

        /// <summary>
        /// Gets url for redirecting to process level custom error page.
        /// </summary>
        public string ProcessErrorMessageUrl { get; private set; }

        /// <summary>
        /// Gets url for loading form under current process.
        /// </summary>
        public string LoadFormUrl { get; private set; }

        /// <summary>
        /// Gets url for saving form under current process.
        /// </summary>
        public string SaveFormUrl { get; private set; }

        /// <summary>
        /// Gets url for creating new form under current process.
        /// </summary>
        public string CreateFormUrl { get; private set; }

        /// <summary>
        /// Gets url for copying form under current process.
        /// </summary>
        public string CopyFormUrl { get; private set; }

        /// <summary>
        /// Gets url for deleting form under current process.
        /// </summary>
        public string DeleteFormUrl { get; private set; }

        /// <summary>
        /// Gets url for previewing form within current process.
        /// </summary>
        public string PreviewUrl { get; private set; }

        /// <summary>
        /// Gets url for retrieving all default themes.
        /// </summary>
        public string GetDefaultThemeUrl { get; private set; }

        /// <summary>
        /// Gets url for retrieving all custom themes.
        /// </summary>
        public string GetCustomThemeUrl { get; private set; }

        /// <summary>
        /// Gets url for saving custom theme.
        /// </summary>
        public string SaveCustomThemeUrl { get; private set; }

        /// <summary>
        /// Gets url for editing custom theme.
        /// </summary>
        public string EditCustomThemeUrl { get; private set; }

        /// <summary>
        /// Gets url for checking theme usage.
        /// </summary>
        public string CheckThemeInUseUrl { get; private set; }

        /// <summary>
        /// Gets url for removing theme.
        /// </summary>
        public string RemoveThemeUrl { get; private set; }

        /// <summary>
        /// Gets url for getting all available logos.
        /// </summary>
        public string GetLogoUrl { get; private set; }

        /// <summary>
        /// Gets url for checking logo usage.
        /// </summary>
        public string CheckLogoInUseUrl { get; private set; }

        /// <summary>
        /// Gets url for removing logo.
        /// </summary>
        public string RemoveLogoUrl { get; private set; }

        /// <summary>
        /// Gets url for retrieving all available data sources for current process.
        /// </summary>
        public string GetAvailableDataSourceUrl { get; private set; }

        /// <summary>
        /// Gets url for retrieving all available tables for current data source.
        /// </summary>
        public string GetDataSourceTableUrl { get; private set; }

        /// <summary>
        /// Gets url for retrieving all available stored procedures for current data source.
        /// </summary>
        public string GetDataSourceSPUrl { get; private set; }

        /// <summary>
        /// Gets url for retrieving all available columns for current table.
        /// </summary>
        public string GetDataSourceTableColumnUrl { get; private set; }

        /// <summary>
        /// Gets url for retrieving all available parameters for current stored procedure.
        /// </summary>
        public string GetDataSourceSPParaUrl { get; private set; }

        /// <summary>
        /// Gets current logged-in user's process utc offset
        /// </summary>
        public string ProcessUtfOffset { get; private set; }

        /// <summary>
        /// Gets the app version.
        /// </summary>
        public string AppVersion()
        {
            // A new helper is built on every call. It reports the file version of the assembly
            // that contains MvcApplication.
            WebCommonCtrls.AssemblyHelper asmHelper = new WebCommonCtrls.AssemblyHelper(typeof(MvcApplication));

            return asmHelper.FileVersion;
        }

        /// <summary>
        /// Construct urls.
        /// </summary>
        private void ConstructUrls()
        {
            // URLs starting with "/" resolve from the site root. The Home/ and BP/ ones have no
            // leading slash, so they resolve against the current page's path. For example, with
            // ProcessId 7 this gives "/webapi/v1/form/GetFormIdsInProcess?processId=7".
            GetAllFormsInProcessUrl = string.Format("/webapi/v1/form/GetFormIdsInProcess?processId={0}", ProcessId);
            CreateClassicFormUrl = string.Format("/webapi/v1/form?processId={0}", ProcessId);
            UpdateProcessUrl = string.Format("/webapi/v1/businessprocess/{0}", BusinessProcessId);
            // The process id is inside the "#" fragment, so it is read by the client-side route
            // and is not sent to the server.
            ReportUrl = string.Format("Home/Reports#/reports/insights?process={0}", BusinessProcessId);
            MonitorUrl = string.Format("Home/ProcessMonitoring#/monitoring/instances/process?process={0}", BusinessProcessId);
            ProcessModelerUrl = string.Format("BP/routing/{0}", BusinessProcessId);
            VariableManagementUrl = string.Format("BP/VariableManagement/{0}", BusinessProcessId);
            AccessRightUrl = string.Format("BP/Security/{0}", BusinessProcessId);
            ProcessOptionUrl = string.Format("BP/Publish/{0}", BusinessProcessId);
            ProcessErrorMessageUrl = string.Format("BP/ProcessCustomError/{0}", BusinessProcessId);
            LoadFormUrl = string.Format("/webapi/v1/modernForm/{0}", FormId);
            // With FormId 12 this gives "/webapi/v1/modernForm/12/commitform". Load, save, copy,
            // delete and preview all key on the form, not on the process.
            SaveFormUrl = string.Format("/webapi/v1/modernForm/{0}/commitform", FormId);
            CreateFormUrl = string.Format("/webapi/v1/modernForm?processId={0}", ProcessId);
            CopyFormUrl = string.Format("/webapi/v1/modernForm/copy?sourceId={0}", FormId);
            DeleteFormUrl = string.Format("/webapi/v1/modernForm/{0}/delete", FormId);
            // The trailing slash is kept, so relative references from the preview resolve beneath
            // this form's path.
            PreviewUrl = string.Format("/form/preview/{0}/", FormId);
            // Default, custom and save-theme share one fixed address with no id. This model does
            // not tell them apart.
            GetDefaultThemeUrl = "/webapi/v1/theme";
            GetCustomThemeUrl = "/webapi/v1/theme";
            SaveCustomThemeUrl = "/webapi/v1/theme";
            // These three theme URLs are identical fixed prefixes ending in "/". Any
            // theme-specific part is not supplied here.
            EditCustomThemeUrl = "/webapi/v1/theme/";
            CheckThemeInUseUrl = "/webapi/v1/theme/";
            RemoveThemeUrl = "/webapi/v1/theme/";
            GetLogoUrl = "/webapi/v1/logo";
            CheckLogoInUseUrl = "/webapi/v1/logo/";
            RemoveLogoUrl = "/webapi/v1/logo/";
            // This is the only data-source URL tied to an id from this model. The four below are
            // the same bare prefix.
            GetAvailableDataSourceUrl = string.Format("/webapi/v1/datasource?formId={0}", FormId);
            GetDataSourceTableUrl = "/webapi/v1/datasource/";
            GetDataSourceSPUrl = "/webapi/v1/datasource/";
            GetDataSourceTableColumnUrl = "/webapi/v1/datasource/";
            GetDataSourceSPParaUrl = "/webapi/v1/datasource/";
        }
    }
}
