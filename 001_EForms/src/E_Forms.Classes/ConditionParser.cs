using System.Xml;
using System.Xml.XPath;

namespace E_Forms.Classes
{
    /// <summary>Reads the values a condition tests from a process's data document.</summary>
    public interface IConditionParser
    {
        /// <summary>The text of the first node <paramref name="xpath"/> selects in <paramref name="data"/>; null when none does.</summary>
        string GetSingleStringValue(XmlDocument data, string xpath);
    }

    public class ConditionParser : IConditionParser
    {
        public string GetSingleStringValue(XmlDocument data, string xpath)
        {
            if (data == null || string.IsNullOrEmpty(xpath))
            {
                return null;
            }
            try
            {
                return data.SelectSingleNode(xpath)?.InnerText;
            }
            catch (XPathException)
            {
                return null;
            }
        }
    }
}
