/*
 * Describes form field components as JSON contracts for Newtonsoft.Json, with each component
 * pairing a required settings object with a nested styles dictionary. FieldComponentSettings
 * carries the properties shared by all field kinds, and each subclass adds the keys for one kind
 * of field. Currency extends Number, and Collection, Section and Page extend Pane, so they inherit
 * those keys as well. Many properties have initializers, so a key missing from the JSON keeps that
 * default rather than null or zero. Two read-only converters turn a JSON object's property names
 * into Label or Option lists, and writing through either one throws.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using QuaraZo.SharedServices.DataContracts;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    /// <summary>
    /// Settings is declared as the base settings type, so plain deserialization builds a
    /// FieldComponentSettings and drops subclass-only keys unless a converter or type-name handling
    /// picks the subclass.
    /// </summary>
    [JsonObject]
    public class FieldComponent
    {
        /// <summary>
        /// Required.Always makes deserialization fail when "settings" is missing or null, and
        /// serializing a null Settings fails too.
        /// </summary>
        [JsonProperty(PropertyName = "settings", Required = Required.Always)]
        public FieldComponentSettings Settings { get; set; }

        /// <summary>
        /// The styles map is read and written through ComponentStylesConverter rather than default
        /// dictionary handling, so its JSON shape follows that converter.
        /// </summary>
        [JsonProperty(PropertyName = "styles")]
        [JsonConverter(typeof(ComponentStylesConverter))]
        public Dictionary<string, Dictionary<string, string>> Styles { get; set; }
    }

    [JsonObject]
    public class FieldComponentSettings
    {
        /// <summary>
        /// Id and ParentId are non-nullable, so a missing key leaves the Guid default and a JSON
        /// null fails deserialization.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "parentId")]
        public Guid ParentId { get; set; }

        /// <summary>
        /// ComponentType is a free string, and nothing in these classes ties its value to the
        /// settings subclass that is built.
        /// </summary>
        [JsonProperty(PropertyName = "componentType")]
        public string ComponentType { get; set; }

        [JsonProperty(PropertyName = "label")]
        public string Label { get; set; }

        [JsonProperty(PropertyName = "subtext")]
        public string SubText { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Boolean flags in these contracts read as false when their key is absent, unless an
        /// initializer says otherwise.
        /// </summary>
        [JsonProperty(PropertyName = "required")]
        public bool Required { get; set; }

        [JsonProperty(PropertyName = "readOnly")]
        public bool ReadOnly { get; set; }

        [JsonProperty(PropertyName = "tooltip")]
        public string Tooltip { get; set; }

        [JsonProperty(PropertyName = "cssClasses")]
        public string CSSClasses { get; set; }

        [JsonProperty(PropertyName = "fieldId")]
        public int FieldId { get; set; }

        [JsonProperty(PropertyName = "isPreviousDataPreserved")]
        public bool IsPreviousDataPreserved { get; set; }

        [JsonProperty(PropertyName = "padding")]
        public int Padding { get; set; }

        [JsonProperty(PropertyName = "ancestorReadonly")]
        public bool AncestorReadonly { get; set; }

        [JsonProperty(PropertyName = "isInTable")]
        public bool IsInTable { get; set; }

        [JsonProperty(PropertyName = "isInCollection")]
        public bool IsInCollection { get; set; }

        /// <summary>
        /// TableId and CollectionId are nullable, so an absent or null key leaves them null, and
        /// nothing here keeps them consistent with IsInTable or IsInCollection.
        /// </summary>
        [JsonProperty(PropertyName = "tableId")]
        public Guid? TableId { get; set; }

        [JsonProperty(PropertyName = "collectionId")]
        public Guid? CollectionId { get; set; }
    }

    /// <summary>
    /// Number settings keep Default as a string while the bounds are decimals, so the default value
    /// is not parsed or range-checked here.
    /// </summary>
    [JsonObject]
    public class NumberFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; }

        /// <summary>
        /// Maximum and Minimum stay null when the key is absent or null, and nothing here checks
        /// that Minimum is not above Maximum.
        /// </summary>
        [JsonProperty(PropertyName = "max")]
        public decimal? Maximum { get; set; }

        [JsonProperty(PropertyName = "min")]
        public decimal? Minimum { get; set; }

        [JsonProperty(PropertyName = "allowQR")]
        public bool AllowQR { get; set; }

        [JsonProperty(PropertyName = "enableAnswerLimit")]
        public bool EnableAnswerLimit { get; set; }

        /// <summary>
        /// The JSON key "delimiter" maps to EnableDelimiter, so renaming the property does not
        /// change the wire name.
        /// </summary>
        [JsonProperty(PropertyName = "delimiter")]
        public bool EnableDelimiter { get; set; }

        [JsonProperty(PropertyName = "numDecimals")]
        public int DecimalPlaces { get; set; }

        /// <summary>
        /// Formula starts as a new instance, so an absent "formula" key still yields a non-null
        /// object, but an explicit JSON null replaces it with null.
        /// </summary>
        [JsonProperty(PropertyName = "formula")]
        public FieldFormula Formula { get; set; } = new FieldFormula();
    }

    /// <summary>
    /// Currency settings inherit every number key and add a currency format and unit.
    /// </summary>
    [JsonObject]
    public class CurrencyFieldComponentSettings : NumberFieldComponentSettings
    {
        [JsonProperty(PropertyName = "currencyFormat")]
        public string CurrencyFormat { get; set; }

        /// <summary>
        /// Type starts as "currency", so serialization writes that value unless it was overwritten,
        /// and incoming JSON replaces it only when "type" is present.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; } = "currency";

        [JsonProperty(PropertyName = "defaultUnit")]
        public string DefaultUnit { get; set; }
    }

    [JsonObject]
    public class TextFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; }

        [JsonProperty(PropertyName = "maxLength")]
        public int? MaxLength { get; set; }

        [JsonProperty(PropertyName = "allowQR")]
        public bool AllowQR { get; set; }

        [JsonProperty(PropertyName = "pattern")]
        public string Pattern { get; set; }

        /// <summary>
        /// Placeholder starts as an empty string, so serializing an untouched instance writes ""
        /// rather than null.
        /// </summary>
        [JsonProperty(PropertyName = "placeholder")]
        public string Placeholder { get; set; } = "";

        [JsonProperty(PropertyName = "formula")]
        public FieldFormula Formula { get; set; } = new FieldFormula();

        /// <summary>
        /// No converter is attached here, so the default serializer expects an array of objects
        /// each holding a "label" key.
        /// </summary>
        [JsonProperty(PropertyName = "autoCompleteValues")]
        public List<Label> AutoSuggestions { get; set; }
    }

    [JsonObject]
    public class EmailFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; }

        /// <summary>
        /// Type defaults to "email", following the same pattern as the currency type.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; } = "email";

        [JsonProperty(PropertyName = "placeholder")]
        public string Placeholder { get; set; } = "";

        [JsonProperty(PropertyName = "placeholderForConfirmation")]
        public string PlaceholderForConfirmation { get; set; } = "";
    }

    [JsonObject]
    public class LongTextFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; }

        [JsonProperty(PropertyName = "maxLength")]
        public int? MaxLength { get; set; }

        [JsonProperty(PropertyName = "fieldHeight")]
        public int? FieldHeight { get; set; }

        [JsonProperty(PropertyName = "placeholder")]
        public string Placeholder { get; set; } = "";

        [JsonProperty(PropertyName = "formula")]
        public FieldFormula Formula { get; set; } = new FieldFormula();
    }

    /// <summary>
    /// Date and time bounds, defaults and formats are all kept as unparsed strings, so any format
    /// checking happens in the code that consumes them.
    /// </summary>
    [JsonObject]
    public class DateFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "minDate")]
        public string MinimumDate { get; set; }

        [JsonProperty(PropertyName = "maxDate")]
        public string MaximumDate { get; set; }

        [JsonProperty(PropertyName = "minTimeOfDate")]
        public string MinimumTime { get; set; }

        [JsonProperty(PropertyName = "maxTimeOfDate")]
        public string MaximumTime { get; set; }

        [JsonProperty(PropertyName = "showTime")]
        public bool ShowTime { get; set; }

        [JsonProperty(PropertyName = "useCurrentDate")]
        public bool UseCurrentDate { get; set; }

        [JsonProperty(PropertyName = "defaultDate")]
        public string DefaultDate { get; set; }

        [JsonProperty(PropertyName = "defaultTimeOfDate")]
        public string DefaultTimeOfDate { get; set; }

        [JsonProperty(PropertyName = "dateFormat")]
        public string DateFormat { get; set; }

        [JsonProperty(PropertyName = "timeFormat")]
        public string TimeFormat { get; set; }

        [JsonProperty(PropertyName = "timeFormatAMPM")]
        public string TimeFormatAMPM { get; set; }

        [JsonProperty(PropertyName = "timeFormat24")]
        public string TimeFormat24 { get; set; }

        [JsonProperty(PropertyName = "datePlaceholder")]
        public string DatePlaceholder { get; set; }

        [JsonProperty(PropertyName = "timePlaceholder")]
        public string TimePlaceholder { get; set; }

        [JsonProperty(PropertyName = "isAMPM")]
        public bool IsAMPM { get; set; }

        /// <summary>
        /// IsAMPM and Is24 are independent flags, and nothing here prevents both being true or both
        /// false.
        /// </summary>
        [JsonProperty(PropertyName = "isTwentyfour")]
        public bool Is24 { get; set; }

        [JsonProperty(PropertyName = "formula")]
        public FieldFormula Formula { get; set; } = new FieldFormula();
    }

    /// <summary>
    /// Time settings repeat the time keys of the date settings as separate properties, so a change
    /// to one class does not carry over to the other.
    /// </summary>
    [JsonObject]
    public class TimeFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; }

        [JsonProperty(PropertyName = "minTime")]
        public string MinimumTime { get; set; }

        [JsonProperty(PropertyName = "maxTime")]
        public string MaximumTime { get; set; }

        [JsonProperty(PropertyName = "useCurrentTime")]
        public bool UseCurrentTime { get; set; }

        [JsonProperty(PropertyName = "timeFormat")]
        public string TimeFormat { get; set; }

        [JsonProperty(PropertyName = "timeFormatAMPM")]
        public string TimeFormatAMPM { get; set; }

        [JsonProperty(PropertyName = "timeFormat24")]
        public string TimeFormat24 { get; set; }

        [JsonProperty(PropertyName = "timePlaceholder")]
        public string TimePlaceholder { get; set; }

        [JsonProperty(PropertyName = "isAMPM")]
        public bool IsAMPM { get; set; }

        [JsonProperty(PropertyName = "isTwentyfour")]
        public bool Is24 { get; set; }

        [JsonProperty(PropertyName = "formula")]
        public FieldFormula Formula { get; set; } = new FieldFormula();
    }

    [JsonObject]
    public class RadioFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "assignValsToChoices")]
        public bool AssignValuesToChoices { get; set; }

        [JsonProperty(PropertyName = "options")]
        public List<Option> Options { get; set; }

        /// <summary>
        /// A radio field's default is a single string, while the checkbox settings below hold a
        /// list for multiple preselected values.
        /// </summary>
        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; }

        [JsonProperty(PropertyName = "addOther")]
        public bool AddOther { get; set; }

        [JsonProperty(PropertyName = "addOtherLabel")]
        public string AddOtherLabel { get; set; }

        [JsonProperty(PropertyName = "layout")]
        public string Layout { get; set; }
    }

    [JsonObject]
    public class CheckboxFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "options")]
        public List<Option> Options { get; set; }

        /// <summary>
        /// Default is a list of strings, so JSON must supply an array here, unlike the
        /// single-string defaults elsewhere.
        /// </summary>
        [JsonProperty(PropertyName = "default")]
        public List<string> Default { get; set; }

        [JsonProperty(PropertyName = "addOther")]
        public bool AddOther { get; set; }

        [JsonProperty(PropertyName = "addOtherLabel")]
        public string AddOtherLabel { get; set; }

        [JsonProperty(PropertyName = "layout")]
        public string Layout { get; set; }
    }

    [JsonObject]
    public class SelectFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "assignValsToChoices")]
        public bool AssignValuesToChoices { get; set; }

        [JsonProperty(PropertyName = "appendChoices")]
        public bool AppendChoices { get; set; }

        [JsonProperty(PropertyName = "options")]
        public List<Option> Options { get; set; }

        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; }

        [JsonProperty(PropertyName = "placeholder")]
        public string Placeholder { get; set; } = "";
    }

    [JsonObject]
    public class SignatureFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "loadDefaultSignature")]
        public bool LoadDefaultSignature { get; set; }

        /// <summary>
        /// ButtonLabel defaults to "Sign" when the key is absent.
        /// </summary>
        [JsonProperty(PropertyName = "buttonLabel")]
        public string ButtonLabel { get; set; } = "Sign";
    }

    [JsonObject]
    public class RichTextFieldComponentSettings : FieldComponentSettings
    {
        /// <summary>
        /// Default starts as a short HTML paragraph string, used whenever the JSON omits "default".
        /// </summary>
        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; } = "<p></br></p>";

        [JsonProperty(PropertyName = "placeholder")]
        public string Placeholder { get; set; } = "";
    }

    /// <summary>
    /// Document upload settings carry several non-null defaults, so absent keys give MB as the size
    /// unit, "Sign" as the button label, 25% as the image size and 300 as the custom width.
    /// </summary>
    [JsonObject]
    public class DocFieldComponentSettings : FieldComponentSettings
    {

        [JsonProperty(PropertyName = "fileUploadLimit")]
        public int? FileUploadLimit { get; set; }

        [JsonProperty(PropertyName = "fileExtensionsAllowed")]
        public string FileExtensionsAllowed { get; set; }

        [JsonProperty(PropertyName = "enableMaximumFileSize")]
        public bool EnableMaximumFileSize { get; set; }

        /// <summary>
        /// MaximumFileSize is paired with EnableMaximumFileSize and MaximumFileSizeUnit, and
        /// nothing here requires a size when the flag is true.
        /// </summary>
        [JsonProperty(PropertyName = "maximumFileSize")]
        public int? MaximumFileSize { get; set; }

        [JsonProperty(PropertyName = "maximumFileSizeUnit")]
        public string MaximumFileSizeUnit { get; set; } = "MB";

        [JsonProperty(PropertyName = "buttonLabel")]
        public string ButtonLabel { get; set; } = "Sign";

        /// <summary>
        /// ShowThumbnails starts as true, so an absent key reads as true, unlike the other
        /// booleans.
        /// </summary>
        [JsonProperty(PropertyName = "showThumbnails")]
        public bool ShowThumbnails { get; set; } = true;

        [JsonProperty(PropertyName = "showUploadedImages")]
        public bool ShowUploadedImages { get; set; }

        [JsonProperty(PropertyName = "uploadedImageSize")]
        public string UploadedImageSize { get; set; } = "25%";

        /// <summary>
        /// A JSON null replaces the 300 default with null because the property is nullable, while
        /// an absent key keeps 300.
        /// </summary>
        [JsonProperty(PropertyName = "uploadedImageCustomWidth")]
        public int? UploadedImageCustomWidth { get; set; } = 300;

    }

    [JsonObject]
    public class PaneFieldComponentSettings : FieldComponentSettings
    {
        /// <summary>
        /// PaneData is a list of Guid lists, so the JSON must be an array of arrays.
        /// </summary>
        [JsonProperty(PropertyName = "paneData")]
        public List<List<Guid>> PaneData { get; set; }

        [JsonProperty(PropertyName = "paginationButtons")]
        public PaginationButton PaginationButtons { get; set; }
    }

    /// <summary>
    /// Collection settings inherit PaneData and PaginationButtons from the pane type and add entry
    /// limits, row settings and pagination keys.
    /// </summary>
    [JsonObject]
    public class CollectionFieldComponentSettings : PaneFieldComponentSettings
    {
        [JsonProperty(PropertyName = "rowSettings")]
        public string RowSettings { get; set; }

        [JsonProperty(PropertyName = "minEntry")]
        public int? MinimumEntry { get; set; }

        [JsonProperty(PropertyName = "maxEntry")]
        public int? MaximumEntry { get; set; }

        [JsonProperty(PropertyName = "minEntryAppend")]
        public int? MinimumEntryAppend { get; set; }

        [JsonProperty(PropertyName = "maxEntryAppend")]
        public int? MaximumEntryAppend { get; set; }

        [JsonProperty(PropertyName = "rowNum")]
        public int? FixedRowNumber { get; set; }

        [JsonProperty(PropertyName = "addLinkText")]
        public string AddLinkText { get; set; }

        [JsonProperty(PropertyName = "promptOnDelete")]
        public bool PromptOnDelete { get; set; }

        /// <summary>
        /// AllChildren is a flat Guid list held separately from the nested PaneData, and nothing
        /// here keeps the two in step.
        /// </summary>
        [JsonProperty(PropertyName = "allChildren")]
        public List<Guid> AllChildren { get; set; }

        [JsonProperty(PropertyName = "enablePagination")]
        public bool EnablePagination { get; set; }

        [JsonProperty(PropertyName = "enableSearch")]
        public bool EnableSearch { get; set; }

        [JsonProperty(PropertyName = "paginationPageSize")]
        public int PaginationPageSize { get; set; }
    }

    /// <summary>
    /// Table settings derive from the base type, not the pane type, so they repeat the entry-limit
    /// and pagination keys of the collection settings, and changes to one class do not reach the
    /// other.
    /// </summary>
    [JsonObject]
    public class TableFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "minEntry")]
        public int? MinimumEntry { get; set; }

        [JsonProperty(PropertyName = "maxEntry")]
        public int? MaximumEntry { get; set; }

        [JsonProperty(PropertyName = "minEntryAppend")]
        public int? MinimumEntryAppend { get; set; }

        [JsonProperty(PropertyName = "maxEntryAppend")]
        public int? MaximumEntryAppend { get; set; }

        [JsonProperty(PropertyName = "rowNum")]
        public int? FixedRowNumber { get; set; }

        [JsonProperty(PropertyName = "rowSettings")]
        public string RowSettings { get; set; }

        [JsonProperty(PropertyName = "addLinkText")]
        public string AddLinkText { get; set; }

        [JsonProperty(PropertyName = "rowLabels")]
        public string RowLabels { get; set; }

        /// <summary>
        /// StaticRowLabels uses default list handling, so it expects an array of objects with a
        /// "label" key.
        /// </summary>
        [JsonProperty(PropertyName = "staticRowLabels")]
        public List<Label> StaticRowLabels { get; set; }

        [JsonProperty(PropertyName = "rowLabelColumnSize")]
        public int? RowLabelColumnSize { get; set; }

        [JsonProperty(PropertyName = "rowLabelColumnName")]
        public string RowLabelColumnName { get; set; }

        [JsonProperty(PropertyName = "promptOnDelete")]
        public bool PromptOnDelete { get; set; }

        [JsonProperty(PropertyName = "rowLabelPerRow")]
        public List<string> RowLabelPerRow { get; set; }

        [JsonProperty(PropertyName = "showRowLabel")]
        public bool ShowRowLabel { get; set; }

        [JsonProperty(PropertyName = "tableData")]
        public List<Guid> TableData { get; set; }

        /// <summary>
        /// The three column-width properties are JsonIgnore, so they are never read from or written
        /// to JSON and hold values only when code sets them.
        /// </summary>
        [JsonIgnore]
        public List<int> TableColumnWidths { get; set; }

        [JsonIgnore]
        public int TableColumnWidthsSum { get; set; }

        [JsonIgnore]
        public int TableColumnWidthsAuto { get; set; }

        [JsonProperty(PropertyName = "enablePagination")]
        public bool EnablePagination { get; set; }

        [JsonProperty(PropertyName = "enableSearch")]
        public bool EnableSearch { get; set; }

        [JsonProperty(PropertyName = "paginationPageSize")]
        public int PaginationPageSize { get; set; }
    }

    /// <summary>
    /// Geolocation settings hold the default position twice, as nullable decimals and as a
    /// GeolocationDefault with string coordinates, and nothing here keeps them in agreement.
    /// </summary>
    [JsonObject]
    public class GeolocationFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "useCurrentLocation")]
        public bool UseCurrentLocation { get; set; }

        [JsonProperty(PropertyName = "defaultLatitude")]
        public decimal? DefaultLatitude { get; set; }

        [JsonProperty(PropertyName = "defaultLongitude")]
        public decimal? DefaultLongitude { get; set; }

        [JsonProperty(PropertyName = "default")]
        public GeolocationDefault Default { get; set; }

        /// <summary>
        /// SubFieldsId starts as an empty dictionary, so an absent key still gives a usable map,
        /// while a JSON null sets it to null.
        /// </summary>
        [JsonProperty(PropertyName = "subFieldsId")]
        public Dictionary<string, int> SubFieldsId { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// Section settings add label and collapse options to the inherited pane keys.
    /// </summary>
    [JsonObject]
    public class SectionFieldComponentSettings : PaneFieldComponentSettings
    {
        [JsonProperty(PropertyName = "showSectionLabel")]
        public bool ShowSectionLabel { get; set; }

        [JsonProperty(PropertyName = "allowCollapseAndExpand")]
        public bool AllowCollapseAndExpand { get; set; }

        [JsonProperty(PropertyName = "defaultSectionView")]
        public string DefaultSectionView { get; set; }
    }

    [JsonObject]
    public class CustomHTMLFieldComponentSettings : FieldComponentSettings
    {
        [JsonProperty(PropertyName = "default")]
        public string Default { get; set; }
    }

    /// <summary>
    /// Page settings add no keys, so the class differs from the pane settings only by type.
    /// </summary>
    [JsonObject]
    public class PageFieldComponentSettings : PaneFieldComponentSettings
    {
    }

    /// <summary>
    /// Latitude and longitude are strings here, unlike the decimal defaults in the geolocation
    /// settings.
    /// </summary>
    [JsonObject]
    public class GeolocationDefault
    {
        [JsonProperty(PropertyName = "latitude")]
        public string Latitude { get; set; }

        [JsonProperty(PropertyName = "longitude")]
        public string Longitude { get; set; }
    }

    [JsonObject]
    public class Label
    {
        [JsonProperty(PropertyName = "label")]
        public string LabelName { get; set; }
    }

    /// <summary>
    /// Reads a JSON object into labels, one per property name, ignoring values, so
    /// {"North":1,"South":2} yields two labels, North and South.
    /// </summary>
    public class LabelListConverter : JsonConverter<List<Label>>
    {
        /// <summary>
        /// ReadJson keeps calling Read until the reader has no more tokens and collects every
        /// property name it meets along the way.
        /// </summary>
        public override List<Label> ReadJson(JsonReader reader, Type objectType, List<Label> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // When the target already holds a list, new labels are appended to it instead of
            // replacing it.
            var labels = hasExistingValue ? existingValue : new List<Label>();
            while (reader.Read())
            {
                // if token is a property
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    // JProperty.Load consumes the name and its whole value, leaving the reader on
                    // the value's last token, so the next Read moves past the value and nested
                    // names inside it are not collected.
                    var label = Newtonsoft.Json.Linq.JProperty.Load(reader);
                    var item = new Label
                    {
                        LabelName = label.Name
                    };

                    labels.Add(item);
                }
            }
            return labels;
        }

        public override void WriteJson(JsonWriter writer, List<Label> value, JsonSerializer serializer)
        {
            // The converter cannot write, so serializing any property that uses it throws.
            throw new NotSupportedException();
        }
    }

    [JsonObject]
    public class Option
    {
        [JsonProperty(PropertyName = "label")]
        public string Label { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }

        [JsonProperty(PropertyName = "checked")]
        public bool Checked { get; set; }
    }

    /// <summary>
    /// Reads a JSON object into options, taking the label from each property name and the value
    /// from that property's value, so {"Red":"r","Blue":""} gives Red/r and Blue/Blue, both
    /// unchecked.
    /// </summary>
    public class OptionsConverter : JsonConverter<List<Option>>
    {
        public override List<Option> ReadJson(JsonReader reader, Type objectType, List<Option> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // As with labels, an existing list is appended to rather than replaced.
            var options = hasExistingValue ? existingValue : new List<Option>();
            while (reader.Read())
            {
                // if token is a property
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    var option = Newtonsoft.Json.Linq.JProperty.Load(reader);
                    // ToString on a JSON null gives an empty string, so null and empty values both
                    // fall back to the property name, while numbers become their text.
                    string value = option.Value.ToString();
                    var item = new Option
                    {
                        Label = option.Name,
                        Value = string.IsNullOrEmpty(value) ? option.Name : value,
                        Checked = false
                    };

                    options.Add(item);
                }
            }
            return options;
        }

        public override void WriteJson(JsonWriter writer, List<Option> value, JsonSerializer serializer)
        {
            // Writing is unsupported, so serializing options through this converter throws.
            throw new NotSupportedException();
        }
    }
}
