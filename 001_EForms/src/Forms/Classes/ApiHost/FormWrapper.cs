/*
 * Describes the JSON wrapper placed around a form: a settings object and a map of CSS properties
 * that by default fill the container with a 400px minimum width.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class FormWrapper
    {
        /// <summary>
        /// Required.Always makes Json.NET fail when the settings key is missing or null.
        /// </summary>
        [JsonProperty(PropertyName = "settings", Required = Required.Always)]
        public FormWrapperSettings Settings { get; set; } = new FormWrapperSettings();

        [JsonProperty(PropertyName = "styles")]
        public Dictionary<string, string> Styles { get; set; } = new Dictionary<string, string>()
        {
            {"box-sizing", "border-box"},
            {"overflow", "hidden"},
            {"position", "relative"},
            {"width", "100%"},
            {"height", "auto"},
            {"min-height", "100%"},
            {"min-width", "400px"},
        };
    }
}
