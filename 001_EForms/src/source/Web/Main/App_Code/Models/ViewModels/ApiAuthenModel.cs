/*
 * Extends the logon model with OAuth id, return URL, app name and consumer type fields.
 */
using QuaraZo.EntityModels;

namespace E_Forms.Models.ViewModels
{
    public class ApiAuthenModel : LogOnModel
    {
        public int OAuthID;
        public string ReturnUrl;
        public string AppName;
        public ConsumerType Type;
    }
}
