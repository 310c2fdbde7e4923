using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuaraZo.Api.DataContract
{
    /// <summary>The choices of a field as cf_fields.choices keeps them: a JSON list of objects, each an option's text and value.</summary>
    public static class OptionLabelDictionaryHelper
    {
        /// <summary>One dictionary (option text to value) for each object of the list, in order; none for an empty or absent list.</summary>
        public static OptionLabelDictionary[] GetOptionLabelChoices(string choices)
        {
            if (string.IsNullOrWhiteSpace(choices))
            {
                return new OptionLabelDictionary[0];
            }
            string list = choices.TrimStart().StartsWith("[") ? choices : "[" + choices + "]";
            return JArray.Parse(list).OfType<JObject>().Select(o =>
            {
                var options = new OptionLabelDictionary();
                foreach (KeyValuePair<string, JToken> item in o)
                {
                    options[item.Key] = item.Value.Type == JTokenType.Null ? "" : item.Value.ToString();
                }
                return options;
            }).ToArray();
        }
    }
}
