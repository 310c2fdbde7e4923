using System;
using System.Web;

namespace E_Forms.Models.ViewModels.BusinessProcess
{
    /// <summary>
    /// View model for the process modeler page. The constructor only runs the base constructor, so
    /// all three strings start null.
    /// </summary>
    public class ProcessModelerModel : BaseViewModel
    {
        public ProcessModelerModel() : base() { }

        /// <summary>
        /// Unique authorization key for making external calls to the Publish API
        /// </summary>
        public string ExternalCallAuthkey { get; set; }

        /// <summary>
        /// The time zone that the client is using.
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// The time zone that the server is using.
        /// </summary>
        public string ServerTimezone { get; set; }
    }
}
