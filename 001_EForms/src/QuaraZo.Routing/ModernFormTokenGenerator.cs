using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using QuaraZo.Api.DataContract;
using QuaraZo.EntityModels;
using QuaraZo.FormsModel.AttributeTokens;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The values of the tokens that the browser puts in place on a modern form: each value of the instance's data
    /// ("{/dataset/name}", the values of a repeating one joined by ", "), the step's ("{/_step_name}", "{/_step_id}") and
    /// the other tokens its texts hold (title, description, the fields' labels, sub labels, tooltips and help texts),
    /// written in the culture given.
    /// </summary>
    public class ModernFormTokenGenerator
    {
        private static readonly Regex TokenPattern = new Regex(@"\{/[^{}]+\}", RegexOptions.Compiled);

        private readonly string _cultureName;
        private readonly ConvertToLocalDateFormat _convertToLocalDate;
        private readonly Form _form;

        public ModernFormTokenGenerator(string cultureName, ConvertToLocalDateFormat convertToLocalDate, Form form)
        {
            _cultureName = cultureName;
            _convertToLocalDate = convertToLocalDate;
            _form = form;
        }

        public Dictionary<string, string> GenerateFromXml(XmlDocument xml, cf_users user, ParseTokenOptions options)
        {
            var texts = new List<string> { _form.Title, _form.Description, "{/_step_name}{/_step_id}" };
            if (xml != null)
            {
                texts.AddRange(xml.SelectNodes("/*//*[not(*)]").Cast<XmlNode>().Select(n => "{" + PathOf(n) + "}"));
            }
            if (_form.Fields != null)
            {
                texts.AddRange(_form.Fields.SelectMany(f => new[] { f.Label, f.SubLabel, f.ToolTip, f.Helptext }));
            }
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(_cultureName);
            try
            {
                var tokens = new Dictionary<string, string>();
                foreach (Match token in texts.Where(t => !string.IsNullOrEmpty(t)).SelectMany(t => TokenPattern.Matches(t).Cast<Match>()))
                {
                    if (!tokens.ContainsKey(token.Value))
                    {
                        tokens[token.Value] = AttributeToken.Current.ParseTokensDecoded(xml, token.Value, user, false, null, -1, _convertToLocalDate,
                            true, false, null, false, options, false, true, 0, false, true);
                    }
                }
                return tokens;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        private static string PathOf(XmlNode node)
        {
            return node.ParentNode is XmlElement parent ? PathOf(parent) + "/" + node.Name : "/" + node.Name;
        }
    }
}
