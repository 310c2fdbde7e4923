/*
 * Serves the localization script: the constructor sets the localize function name and a JavaScript
 * statement that declares numberLocaleFormatMapping from the locale-to-number-format JSON.
 * ProcessRequest passes both to Localization.PopulateResponse. Because IsReusable is true, ASP.NET
 * may keep one instance, so that statement is built once for each instance, not once for each
 * request.
 */
using System.Web;
using System.Web.Services;
using System.Web.SessionState;

namespace E_Forms.Handlers
{
    [WebService( Namespace = "http://tempuri.org/" )]
    [WebServiceBinding( ConformsTo = WsiProfiles.BasicProfile1_1 )]
    public class LocalizationScript : IHttpHandler, IRequiresSessionState
    {
        public LocalizationScript()
        {
            LocalizeFunctionName = "localize";
            // The result has the form "var numberLocaleFormatMapping = {…};", ready to be included
            // in the script.
            NumberFormatDictionary = "var numberLocaleFormatMapping = " + WebCommonCtrls.LocaleNumberFormat.LocaleToNumberFormatDictJson() + ";";
        }

        public void ProcessRequest( HttpContext context )
        {
            FormsResource.Properties.Localization.PopulateResponse( context, LocalizeFunctionName, NumberFormatDictionary );
        }

        /// <summary>
        /// Gets or sets the name of the localize function.
        /// </summary>
        /// <value>The name of the localize function.</value>
        public string LocalizeFunctionName
        {
            get;
            set;
        }

        public string NumberFormatDictionary
        {
            get;
            set;
        }

        /// <summary>
        /// Reuse is possible because the handler keeps only these two strings, which are set in the
        /// constructor and only read during requests.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
