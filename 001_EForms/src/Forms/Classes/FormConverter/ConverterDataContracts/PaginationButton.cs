/*
 * Holds the labels for the next and previous page buttons, under the JSON keys nextLabel and
 * prevLabel.
 */
using Newtonsoft.Json;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class PaginationButton
    {
        [JsonProperty(PropertyName = "nextLabel")]
        public string NextLabel { get; set; }

        [JsonProperty(PropertyName = "prevLabel")]
        public string PrevLabel { get; set; }
    }
}
