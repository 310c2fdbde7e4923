/*
 * Reads a configuration section as plain key/value pairs by handing it to the framework's
 * NameValueSectionHandler and returning that result as a NameValueCollection.
 */
using System.Xml;
using System.Collections.Specialized;
using System.Configuration;

namespace E_Forms.Infrastructure
{
    public class CustomConfigHandler : IConfigurationSectionHandler
    {
        public CustomConfigHandler() { }

        public object Create(
                 object parent, object configContext, XmlNode section)
        {
            NameValueSectionHandler handler = new NameValueSectionHandler();
            return (NameValueCollection)handler.Create(parent, configContext, section);
        }

    }
}
