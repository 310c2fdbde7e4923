/*
 * Creates a child element in the parent's owning document, appends it as the last child and
 * returns it, optionally with text content.
 */
using System;
using System.Xml;

namespace E_Forms.Controllers
{
    internal static class XMLExtensions
    {
        internal static XmlElement AppendElement(this XmlElement node, string name)
        {
            XmlElement child = node.OwnerDocument.CreateElement(name);
            node.AppendChild(child);
            return child;
        }

        internal static XmlElement AppendElement(this XmlElement node, string name, string value)
        {
            XmlElement child = node.OwnerDocument.CreateElement(name);
            child.InnerText = value;
            node.AppendChild(child);
            return child;
        }

        internal static XmlElement AppendElement(this XmlElement node, string name, object value)
        {
            // Convert.ToString turns a null object into an empty string, which gives an empty
            // element.
            return node.AppendElement(name, Convert.ToString(value));
        }
    }
}
