/*
 * Image settings for a form theme; the string properties start as "" so an unset one is written as
 * an empty string rather than null, and isInternal is written as false unless set.
 */
using Newtonsoft.Json;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class FormThemeImage
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; } = "";

        [JsonProperty(PropertyName = "logo")]
        public string Logo { get; set; } = "";

        [JsonProperty(PropertyName = "logoId")]
        public string LogoId { get; set; } = "";

        [JsonProperty(PropertyName = "logoName")]
        public string LogoName { get; set; } = "";

        [JsonProperty(PropertyName = "isInternal")]
        public bool isInternal { get; set; }
    }
}
