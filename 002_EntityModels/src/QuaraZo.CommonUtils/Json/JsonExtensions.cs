using Newtonsoft.Json;

namespace QuaraZo.CommonUtils.Json
{
    /// <summary>The JSON form of the definitions the product keeps as text (a report schedule's timing, e-mail and repository settings).</summary>
    public static class JsonExtensions
    {
        public static string SerializeJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>The object the JSON text holds (default for an empty text).</summary>
        public static T DeserializeJson<T>(this string json)
        {
            return string.IsNullOrWhiteSpace(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
