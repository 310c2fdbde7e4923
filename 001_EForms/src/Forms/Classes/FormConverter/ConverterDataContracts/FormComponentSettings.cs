/*
 * Form-level settings and a pagination option as Json.NET data contracts, with the JSON name of
 * each property set explicitly. Among the settings only maxWidth is marked to be left out when
 * null; the other reference properties follow the serializer's own null handling, and the
 * value-type ones are always written, with their defaults when unset.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class FormComponentSettings
    {
        /// <summary>
        /// Guid is a value type, so the id is always written, as the default Guid when never
        /// assigned.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "componentType")]
        public string ComponentType { get; set; }

        /// <summary>
        /// Each page carries its own display name, id and button labels.
        /// </summary>
        [JsonProperty(PropertyName = "pages")]
        public List<FormPage> Pages { get; set; }

        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Nullable so that a form without a maximum width omits the key instead of writing 0.
        /// </summary>
        [JsonProperty(PropertyName = "maxWidth", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxWidth { get; set; }

        /// <summary>
        /// An int, so it is always present in the output, as 0 when not set.
        /// </summary>
        [JsonProperty(PropertyName = "validationLevel")]
        public int ValidationLevel { get; set; }

        [JsonProperty(PropertyName = "enablePagination")]
        public bool EnablePagination { get; set; }

        [JsonProperty(PropertyName = "paginationType")]
        public string PaginationType { get; set; }

        [JsonProperty(PropertyName = "includePreviousNextButtons")]
        public bool IncludePreviousNextButtons { get; set; }

        /// <summary>
        /// The C# name is singular but the JSON key is "addPageBreaksOnSavedForms"; serialization
        /// goes by the key.
        /// </summary>
        [JsonProperty(PropertyName = "addPageBreaksOnSavedForms")]
        public bool AddPageBreaksOnSavedForm { get; set; }

        [JsonProperty(PropertyName = "showSelectors")]
        public bool ShowSelectors { get; set; }

        [JsonProperty(PropertyName = "labelAlignment")]
        public string LabelAlignment { get; set; }

        [JsonProperty(PropertyName = "labelWidth")]
        public string LabelWidth { get; set; }

        [JsonProperty(PropertyName = "submitBtnAlignment")]
        public string SubmitBtnAlignment { get; set; }

        [JsonProperty(PropertyName = "submitBtnText")]
        public string SubmitBtnText { get; set; }

        [JsonProperty(PropertyName = "theme")]
        public FormTheme Theme { get; set; }

        [JsonProperty(PropertyName = "saveMode")]
        public string SaveMode { get; set; }

        [JsonProperty(PropertyName = "disableResponsiveLayout")]
        public bool DisableResponsiveLayout { get; set; }
    }

    [JsonObject]
    public class PaginationOption
    {
        /// <summary>
        /// Written as a number, not a name.
        /// </summary>
        [JsonProperty(PropertyName = "style")]
        public int Style { get; set; }

        [JsonProperty(PropertyName = "noPageBreak")]
        public bool NoPageBreak { get; set; }
    }
}
