/*
 * Holds the wrapper's display settings under camelCase JSON keys, with defaults of a light grey
 * background, transparent border, full width and automatic height.
 */
using System.Web;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [Newtonsoft.Json.JsonObject]
    public class FormWrapperSettings
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "backgroundColor")]
        public string BackgroundColor { get; set; } = "#F2F2F2";

        [Newtonsoft.Json.JsonProperty(PropertyName = "borderColor")]
        public string BorderColor { get; set; } = "transparent";

        [Newtonsoft.Json.JsonProperty(PropertyName = "width")]
        public int Width { get; set; } = 100;

        [Newtonsoft.Json.JsonProperty(PropertyName = "widthUnit")]
        public string WidthUnit { get; set; } = "%";

        /// <summary>
        /// Height is a string rather than an int like Width, so it can hold the keyword auto; its
        /// unit defaults to empty.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "height")]
        public string Height { get; set; } = "auto";

        [Newtonsoft.Json.JsonProperty(PropertyName = "heightUnit")]
        public string HeightUnit { get; set; } = "";

        [Newtonsoft.Json.JsonProperty(PropertyName = "cssClasses")]
        public string CSSClasses { get; set; } = "lf-form";
    }
}
