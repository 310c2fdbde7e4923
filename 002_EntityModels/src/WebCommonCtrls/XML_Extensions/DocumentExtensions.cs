using System.Xml;
using System.Xml.Linq;

namespace WebCommonCtrls.XML_Extensions
{
    /// <summary>
    /// Turns XML documents from one model into the other (<see cref="XDocument"/>, <see cref="XmlDocument"/>),
    /// and makes a text usable as an XML name.
    /// </summary>
    public static class DocumentExtensions
    {
        /// <summary>
        /// The <see cref="XmlDocument"/> with the content of <paramref name="document"/> (null stays null).
        /// </summary>
        public static XmlDocument ToXmlDocument(this XDocument document)
        {
            if (document == null)
            {
                return null;
            }
            XmlDocument xmlDocument = new XmlDocument();
            using (XmlReader reader = document.CreateReader())
            {
                xmlDocument.Load(reader);
            }
            if (document.Declaration != null)
            {
                XmlDeclaration declaration = xmlDocument.CreateXmlDeclaration(document.Declaration.Version, document.Declaration.Encoding, document.Declaration.Standalone);
                xmlDocument.InsertBefore(declaration, xmlDocument.FirstChild);
            }
            return xmlDocument;
        }

        /// <summary>
        /// The <see cref="XDocument"/> with the content of <paramref name="document"/> (null stays null).
        /// </summary>
        public static XDocument ToXDocument(this XmlDocument document)
        {
            if (document == null)
            {
                return null;
            }
            using (XmlNodeReader reader = new XmlNodeReader(document))
            {
                reader.MoveToContent();
                return XDocument.Load(reader);
            }
        }

        /// <summary>
        /// <paramref name="name"/> with each character that an XML name cannot hold escaped (as _xHHHH_), so
        /// that it can name an element or attribute.
        /// </summary>
        public static string EscapeXmlName(this string name)
        {
            return XmlConvert.EncodeLocalName(name);
        }
    }
}
