using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaraZo.CommonUtils
{
    /// <summary>Texts that hold either plain text or JSON settings (a field's sub-label: a table's settings, a page break's labels).</summary>
    public static class JsonStringUtil
    {
        /// <summary>
        /// <paramref name="text"/> with <paramref name="overrideJsonProcess"/> applied to each of its texts: to every string
        /// value when it is a JSON object or list (kept as JSON), else to the whole text. A page break's sub-label is its
        /// pages' labels (a list) or one label.
        /// </summary>
        public static string SafeProcessJsonString(string text, Func<string, string> overrideJsonProcess, bool isPageBreak = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            string trimmed = text.TrimStart();
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
            {
                JToken json;
                try
                {
                    json = JToken.Parse(text);
                }
                catch (JsonReaderException)
                {
                    return overrideJsonProcess(text);
                }
                foreach (JValue value in json.SelectTokens("..*").OfType<JValue>().Concat(json is JValue ? new[] { (JValue)json } : new JValue[0])
                    .Where(v => v.Type == JTokenType.String).ToList())
                {
                    value.Value = overrideJsonProcess((string)value.Value);
                }
                return json.ToString(Formatting.None);
            }
            return overrideJsonProcess(text);
        }
    }
}
