/*
 * Data contract for one field formula: expression and errorType are always written, null included,
 * with "" and "none" as their starting values, while every other property is left out of the
 * output when it is null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class FieldFormula
    {
        [JsonProperty(PropertyName = "expression", NullValueHandling = NullValueHandling.Include)]
        public string Expression { get; set; } = "";

        [JsonProperty(PropertyName = "errorType", NullValueHandling = NullValueHandling.Include)]
        public string ErrorType { get; set; } = "none";

        /// <summary>
        /// Nullable, so a formula with no populated field omits the key instead of writing 0.
        /// </summary>
        [JsonProperty(PropertyName = "populatedField", NullValueHandling = NullValueHandling.Ignore)]
        public int? PopulatedField { get; set; }

        [JsonProperty(PropertyName = "parsedExpression", NullValueHandling = NullValueHandling.Ignore)]
        public string ParsedExpression { get; set; }

        [JsonProperty(PropertyName = "order", NullValueHandling = NullValueHandling.Ignore)]
        public int? Order { get; set; }

        /// <summary>
        /// A null list drops the key from the output, whereas an empty list is still written as [].
        /// </summary>
        [JsonProperty(PropertyName = "triggerFields", NullValueHandling = NullValueHandling.Ignore)]
        public List<int> TriggerFields { get; set; }

        [JsonProperty(PropertyName = "datasetOperands", NullValueHandling = NullValueHandling.Ignore)]
        public List<int> DatasetOperands { get; set; }

        [JsonProperty(PropertyName = "disableOnReadonly", NullValueHandling = NullValueHandling.Ignore)]
        public bool? DisableOnReadonly { get; set; }
    }
}
