using System;
using System.Configuration;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// The web application's switches read from its configuration (appSettings).
    /// </summary>
    public static class GlobalVariables
    {
        /// <summary>
        /// Whether the attachments' content goes through the routing engine service (AttachmentTransferProxy, for a web
        /// server that cannot reach the attachment volumes itself) rather than being read and written here.
        /// appSettings "EnableAttachmentTransfer" (read once); off when not set.
        /// </summary>
        public static bool EnableAttachmentTransfer
        {
            get { return _EnableAttachmentTransfer.Value; }
        }

        private static readonly Lazy<bool> _EnableAttachmentTransfer = new Lazy<bool>(() =>
        {
            bool enabled;
            return bool.TryParse(ConfigurationManager.AppSettings["EnableAttachmentTransfer"], out enabled) && enabled;
        });

        /// <summary>
        /// Whether the forms' lookup rules run in the routing engine service (LookupServiceProxy) rather than here.
        /// appSettings "EnableRoutingLookupProxy" (read once); off when not set.
        /// </summary>
        public static bool EnableRoutingLookupProxy
        {
            get { return _EnableRoutingLookupProxy.Value; }
        }

        private static readonly Lazy<bool> _EnableRoutingLookupProxy = new Lazy<bool>(() =>
        {
            bool enabled;
            return bool.TryParse(ConfigurationManager.AppSettings["EnableRoutingLookupProxy"], out enabled) && enabled;
        });
    }
}
