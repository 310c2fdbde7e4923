using System;
using System.Web;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// The product experience program: collects how the product is used (process templates chosen, browsers).
    /// </summary>
    public interface IPEPService : IDisposable
    {
        void CollectBPTemplateData(string bpCreationTemplate);

        void GetBrowserUsage(string actionName, HttpBrowserCapabilitiesBase browser);
    }
}
