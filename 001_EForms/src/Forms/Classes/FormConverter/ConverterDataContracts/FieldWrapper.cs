/*
 * Describes the wrapper around a field as settings plus a style map, both filled in at
 * construction so a new instance serializes as a transparent, full-width, relatively positioned
 * block.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class FieldWrapper
    {
        /// <summary>
        /// Required.Always makes Json.NET throw when this property is absent or null, on read or
        /// write; the initializer means a new instance always has one.
        /// </summary>
        [JsonProperty(PropertyName = "settings", Required = Required.Always)]
        public FieldWrapperSettings Settings { get; set; } = new FieldWrapperSettings();

        /// <summary>
        /// These defaults agree with the settings defaults: Width 100 with WidthUnit "%"
        /// corresponds to "width: 100%", and both colors are transparent.
        /// </summary>
        [JsonProperty(PropertyName = "styles")]
        public Dictionary<string, string> Styles { get; set; } = new Dictionary<string, string>
        {
            { "position", "relative" },
            { "box-sizing", "border-box" },
            { "overflow", "hidden" },
            { "min-height", "24px" },
            { "width", "100%" },
            { "background-color", "transparent" },
            { "border-color", "transparent" }
        };
    }

    [JsonObject]
    public class FieldWrapperSettings
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "cssClasses")]
        public string CSSClasses { get; set; }

        [JsonProperty(PropertyName = "backgroundColor")]
        public string BackgroundColor { get; set; } = "transparent";

        [JsonProperty(PropertyName = "borderColor")]
        public string BorderColor { get; set; } = "transparent";

        /// <summary>
        /// The number only; its unit is held separately in WidthUnit.
        /// </summary>
        [JsonProperty(PropertyName = "width")]
        public int Width { get; set; } = 100;

        [JsonProperty(PropertyName = "widthUnit")]
        public string WidthUnit { get; set; } = "%";
    }
}
