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
    /// The values of the tokens that a modern form's texts hold (its title and description, its fields' labels, sub labels,
    /// tooltips and help texts), which the browser puts in place: each token ("{/dataset/name}", "{/_step_name}" ...) with
    /// its value in the instance's data, in the culture given.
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
            var texts = new List<string> { _form.Title, _form.Description };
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
    }
}
