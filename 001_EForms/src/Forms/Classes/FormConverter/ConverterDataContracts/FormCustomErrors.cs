/*
 * Describes a form's custom validation errors and reads them from a classic JSON layout. Each
 * entry of formErrorList goes through ClassicCustomErrorConverter: on read it takes fieldId and
 * fieldTypes as bare arrays of integers or strings, lowercases type and renames classic field
 * types; on write it emits scope, msg and type and then only the targeting data that the scope
 * selects. Both target kinds share a display name through CustomErrorTarget, written only when it
 * is non-empty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    [JsonObject]
    public class FormCustomErrors
    {
        /// <summary>
        /// ItemConverterType applies the converter to each element rather than to the list, so the
        /// array brackets themselves are handled by Json.NET.
        /// </summary>
        [JsonProperty("formErrorList", ItemConverterType = typeof(ClassicCustomErrorConverter))]
        public List<CustomError> FormCustomErrorList { get; set; }

        [JsonProperty("disabledProcessErrorList")]
        public List<string> DisabledProcessErrorList { get; set; }
    }

    [JsonObject]
    public class CustomError
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// FieldTypes and Fields are the two kinds of targets;
        /// ClassicCustomErrorConverter.WriteJson writes at most one of them, chosen by Scope.
        /// </summary>
        [JsonProperty(PropertyName = "fieldTypes")]
        public List<CustomErrorTargetType> FieldTypes { get; set; }

        [JsonProperty(PropertyName = "msg")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "scope")]
        public string Scope { get; set; }

        [JsonProperty(PropertyName = "regex")]
        public string RegularExpression { get; set; }

        [JsonProperty(PropertyName = "fields")]
        public List<CustomErrorTargetField> Fields { get; set; }
    }

    /// <summary>
    /// Base of both target kinds; DisplayName starts as "", so the converter's IsNullOrEmpty check
    /// leaves it out of the output unless it is set.
    /// </summary>
    [JsonObject]
    public class CustomErrorTarget
    {
        /// <summary>
        /// Display name of type field type.
        /// </summary>
        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; } = "";
    }

    [JsonObject]
    public class CustomErrorTargetType : CustomErrorTarget
    {
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }

    [JsonObject]
    public class CustomErrorTargetField : CustomErrorTarget
    {
        /// <summary>
        /// Nullable; the converter writes it as null when unset.
        /// </summary>
        [JsonProperty(PropertyName = "fieldId")]
        public int? FieldId { get; set; }

        /// <summary>
        /// ClassicCustomErrorConverter neither reads nor writes this property.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
    }

    public class ClassicCustomErrorConverter : JsonConverter<CustomError>
    {
        /// <summary>
        /// Names missing from this table pass through unchanged, e.g. "text" becomes "singleline"
        /// while "checkbox" stays "checkbox".
        /// </summary>
        static private readonly Dictionary<string, string> ClassicErrorFieldTypeToFLFieldType = new Dictionary<string, string>
        {
            { "text", "singleline" },
            { "longtext", "multiline" },
            { "select", "dropdown" },
            { "date", "datetime" },
            { "doc", "fileupload" }
        };

        /// <summary>
        /// Json.NET calls this with the reader on the object's StartObject token, and the loop
        /// reads property by property until the matching EndObject.
        /// </summary>
        public override CustomError ReadJson(JsonReader reader, System.Type objectType, CustomError existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // An instance Json.NET supplies is reused, so properties absent from the JSON keep
            // their earlier values.
            CustomError customError = hasExistingValue ? existingValue : new CustomError();

            // Nested object values are consumed whole by Skip in the default case, so their
            // EndObject tokens cannot end this loop early.
            while (reader.Read() && reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    string propName = reader.Value.ToString();
                    // Moves from the property name to its value; a null value skips the switch and
                    // leaves that property as it was.
                    reader.Read();
                    if (reader.TokenType != JsonToken.Null)
                    {
                        switch (propName)
                        {
                            // fieldId is read as an array of integers: the reader sits on
                            // StartArray, each following Integer token becomes a field target, and
                            // the first other token, normally EndArray, ends the inner loop. For
                            // example [12, 40] yields two targets with FieldId 12 and 40 and no
                            // display names.
                            case "fieldId":
                                // Replaces any list already on a reused instance rather than
                                // appending to it.
                                customError.Fields = new List<CustomErrorTargetField>();
                                while (reader.Read())
                                {
                                    if (reader.TokenType == JsonToken.Integer)
                                    {
                                        customError.Fields.Add(new CustomErrorTargetField() { FieldId = Convert.ToInt32(reader.Value) });
                                        continue;
                                    }
                                    break;
                                }
                                break;
                            // Same pattern for an array of strings, each renamed through the
                            // table: ["text","date"] becomes targets with Value "singleline" and
                            // "datetime".
                            case "fieldTypes":
                                customError.FieldTypes = new List<CustomErrorTargetType>();
                                while (reader.Read())
                                {
                                    if (reader.TokenType == JsonToken.String)
                                    {
                                        string classicFieldType = reader.Value.ToString();
                                        // The dictionary uses the default ordinal comparer, so the
                                        // lookup is case-sensitive and "Text" is passed through
                                        // unmapped.
                                        string flFieldType = ClassicErrorFieldTypeToFLFieldType.TryGetValue(classicFieldType, out string value) ? value : classicFieldType;
                                        customError.FieldTypes.Add(new CustomErrorTargetType() { Value = flFieldType });
                                        continue;
                                    }
                                    break;
                                }
                                break;
                            case "type":
                                // Stored lowercased, so "Required" is read as "required".
                                customError.Type = reader.Value.ToString().ToLower();
                                break;
                            case "msg":
                                customError.Message = reader.Value.ToString();
                                break;
                            case "scope":
                                customError.Scope = reader.Value.ToString();
                                break;
                            case "regex":
                                customError.RegularExpression = reader.Value.ToString();
                                break;
                            // Unknown properties are skipped whole, including any nested object or
                            // array value.
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                }
            }
            return customError;
        }

        /// <summary>
        /// Always writes scope, msg and type, nulls included, then targeting data only for scope
        /// "regex", "type" or "field"; any other scope writes nothing more.
        /// </summary>
        public override void WriteJson(JsonWriter writer, CustomError value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("scope");
            writer.WriteValue(value.Scope);
            writer.WritePropertyName("msg");
            writer.WriteValue(value.Message);
            writer.WritePropertyName("type");
            writer.WriteValue(value.Type);

            // These scope comparisons are exact and case-sensitive, so "Regex" matches none of the
            // branches.
            if (value.Scope == "regex")
            {
                writer.WritePropertyName("regex");
                writer.WriteValue(value.RegularExpression);
            }
            else if (value.Scope == "type")
            {
                writer.WritePropertyName("fieldTypes");
                writer.WriteStartArray();
                // A null list still produces an empty array, because the brackets are written
                // outside the null-conditional call.
                value.FieldTypes?.ForEach(t =>
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("value");
                    writer.WriteValue(t.Value);
                    if (!string.IsNullOrEmpty(t.DisplayName))
                    {
                        writer.WritePropertyName("displayName");
                        writer.WriteValue(t.DisplayName);
                    }
                    writer.WriteEndObject();
                });
                writer.WriteEndArray();
            }
            else if (value.Scope == "field")
            {
                // Written as an array of objects under "fields", whereas ReadJson takes field
                // targets from a "fieldId" array of bare integers.
                writer.WritePropertyName("fields");
                writer.WriteStartArray();
                value.Fields?.ForEach(f =>
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("fieldId");
                    // Written as JSON null when FieldId has no value.
                    writer.WriteValue(f.FieldId);
                    if (!string.IsNullOrEmpty(f.DisplayName))
                    {
                        writer.WritePropertyName("displayName");
                        writer.WriteValue(f.DisplayName);
                    }
                    writer.WriteEndObject();
                });
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
    }
}
