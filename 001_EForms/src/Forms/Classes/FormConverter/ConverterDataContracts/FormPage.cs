/*
 * One page of a paginated form: its display name, a Guid id that is always written because Guid is
 * a value type, and labels for its previous and next buttons.
 */
using Newtonsoft.Json;
using System;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    public class FormPage
    {
        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "prevBtn")]
        public string PrevBtn { get; set; }

        [JsonProperty(PropertyName = "nextBtn")]
        public string NextBtn { get; set; }
    }
}
