namespace QuaraZo.Api.Requests
{
    using System.Xml;
    using System.Xml.XPath;

    /// <summary>
    /// Xml utilities for the API.
    /// </summary>
    internal static class XmlUtilities
    {
        /// <summary>
        /// Writes an XML attribute in the invariant culture.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="attributeName">The attribute name.</param>
        /// <param name="value">The value to write as the attribute value.</param>
        public static void WriteAttributeString(this XmlWriter writer, string attributeName, int value)
        {
            // The invariant culture keeps integer output culture-independent, for example -5
            // always as "-5", whatever the current culture's negative sign.
            writer.WriteAttributeString(attributeName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
