/*
 * Settings for a repeatable row group: texts for its sublabel and its repeat and delete actions,
 * row naming and header, column widths and bounds on how many rows may be added.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class RepeatableSublabel
    {
        [JsonProperty(PropertyName = "subText")]
        public string SubText { get; set; }

        [JsonProperty(PropertyName = "repeatAction")]
        public string RepeatAction { get; set; }

        [JsonProperty(PropertyName = "deleteAction")]
        public string DeleteAction { get; set; }

        /// <summary>
        /// A plain int, so it is always written, as 0 when unset.
        /// </summary>
        [JsonProperty(PropertyName = "repeatableRowsType")]
        public int RepeatableRowsType { get; set; }

        /// <summary>
        /// RowMinAdd and RowMaxAdd are nullable, so an unset bound stays distinct from 0; whether a
        /// null is written follows the serializer's settings.
        /// </summary>
        [JsonProperty(PropertyName = "rowMinAdd")]
        public int? RowMinAdd { get; set; }

        [JsonProperty(PropertyName = "rowMaxAdd")]
        public int? RowMaxAdd { get; set; }

        [JsonProperty(PropertyName = "repeatRowName")]
        public string RepeatRowName { get; set; }

        [JsonProperty(PropertyName = "rowLabelWidthHeader")]
        public int? RowLabelWidthHeader { get; set; }

        [JsonProperty(PropertyName = "rowLabelHeader")]
        public string RowLabelHeader { get; set; }

        [JsonProperty(PropertyName = "tableColumnWidths")]
        public List<int> TableColumnWidths { get; set; }

        [JsonProperty(PropertyName = "hideRowLabels")]
        public bool? HideRowLabels { get; set; }

        /// <summary>
        /// Unlike HideRowLabels this is not nullable, so it is always written, as false by default.
        /// </summary>
        [JsonProperty(PropertyName = "rowPromptUponRowDeletion")]
        public bool RowPromptUponRowDeletion { get; set; }
    }
}
