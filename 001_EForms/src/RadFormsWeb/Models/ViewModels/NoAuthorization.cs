/*
 * Builds the no-authorization error model from two resource strings and logs both lines at
 * information level.
 */
using System.Diagnostics;
using System.Web;
using E_Forms.WebCommonCtrlOverrides;
using FormsResource.Properties;

namespace E_Forms.Models.ViewModels
{
    public class NoAuthorization : Error
    {
        public NoAuthorization() : base(Resources.STR_NO_AUTH_LINE1, Resources.STR_NO_AUTH_LINE2, false)
        {
            // GetFrame(1) is the caller of this constructor, so the log names the method that
            // created the model.
            FormsLogger.LogInformation(Message_Line1 + "  " + Message_Line2, WebCommonCtrls.LogLevel.INFORMATION,
                new StackTrace().GetFrame(1).GetMethod().Name);
        }
    }
}
