namespace QuaraZo.Api.Requests
{
    using QuaraZo.CommonUtils;
    using System.IO;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Represents a request that return an Xml response.
    /// </summary>
    internal abstract class XmlApiRequest : ApiRequest
    {
        /// <summary>
        /// Gets the Type attribute of the Response element.
        /// </summary>
        protected abstract string ResponseType
        {
            get;
        }

        /// <summary>
        /// Writes the response Xml without the outer Response element.
        /// </summary>
        /// <param name="writer">The Xml writer.</param>
        protected abstract void WriteResponseXml(XmlWriter writer);

        /// <summary>
        /// Writes the response.
        /// </summary>
        /// <param name="responseStream">The response stream.</param>
        protected sealed override void WriteResponse(Stream responseStream)
        {
            XmlWriterSettings settings = this.CreateXmlWriterSettings();
            // Disposing the writer flushes it. Because CloseOutput defaults to false,
            // responseStream itself stays open.
            using (XmlWriter writer = this.CreateWriter(responseStream, settings))
            {
                // The header opens two elements and the footer closes two. WriteResponseXml must
                // leave its own elements balanced, or the footer closes the wrong ones. The result
                // is a Response element wrapping an element named after ResponseType.
                this.WriteResponseHeader(writer);
                this.WriteResponseXml(writer);
                this.WriteResponseFooter(writer);
            }
        }

        /// <summary>
        /// Gets the Xml writer settings.
        /// </summary>
        /// <returns>The Xml writer settings.</returns>
        protected virtual XmlWriterSettings CreateXmlWriterSettings()
        {
            // OmitXmlDeclaration leaves the output without an XML prolog.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };
            return settings;
        }

        /// <summary>
        /// Writes additional attributes for the Response header element.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected virtual void WriteHeaderAttributes(XmlWriter writer)
        {
        }

        /// <summary>
        /// Creates an Xml writer to an output stream.
        /// </summary>
        /// <param name="backingStream">The stream to write to.</param>
        /// <param name="settings">The settings to use in the writer.</param>
        /// <returns>An Xml writer.</returns>
        protected virtual XmlWriter CreateWriter(Stream backingStream, XmlWriterSettings settings)
        {
            return XmlWriter.Create(backingStream, settings);
        }

        private void WriteResponseFooter(XmlWriter writer)
        {
            writer.WriteEndElement(); // Close the ResponseType element
            writer.WriteEndElement(); // Close the Response element
        }

        private void WriteResponseHeader(XmlWriter writer)
        {
            writer.WriteStartElement("Response");
            // The version string gets ".0" appended.
            writer.WriteAttributeString("Version", InstallProperty.CurrentVersion + ".0");
            writer.WriteAttributeString("Type", this.ResponseType);
            // Extra attributes must go here, before the inner start element, because attributes
            // cannot follow child content.
            this.WriteHeaderAttributes(writer); // Any additional attributes for the Response element
            writer.WriteStartElement(this.ResponseType);
        }
    }
}
