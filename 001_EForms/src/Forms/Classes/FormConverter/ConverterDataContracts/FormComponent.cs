/*
 * Pairs a form component's settings with its style groups, writing the styles through
 * ComponentStylesConverter so null groups and empty values are dropped.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class FormComponent
    {
        [JsonProperty(PropertyName = "settings")]
        public FormComponentSettings Settings { get; set; }

        [JsonProperty(PropertyName = "styles")]
        [JsonConverter(typeof(ComponentStylesConverter))]
        public Dictionary<string, Dictionary<string, string>> Styles { get; set; }
    }
}
