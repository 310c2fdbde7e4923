/*
 * Serializes a map of style groups, each mapping style property names to values, as a nested JSON
 * object, and refuses to read one back. WriteJson writes one subobject per group key, leaves out
 * groups whose value is null and, inside a group, leaves out properties whose value is null or
 * empty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace E_Forms.Classes.FormConverter.ConverterDataContracts
{
    public class ComponentStylesConverter : JsonConverter<Dictionary<string, Dictionary<string, string>>>
    {
        public override Dictionary<string, Dictionary<string, string>> ReadJson(JsonReader reader, Type objectType, Dictionary<string, Dictionary<string, string>> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Any deserialization routed through this converter throws, so reading the styles back
            // needs a serializer that does not use it.
            throw new NotImplementedException("This converter is meant to convert styles information into json string. To do the reverse, just deserialize into the specified type using the default converter.");
        }

        public override void WriteJson(JsonWriter writer, Dictionary<string, Dictionary<string, string>> value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var formComponentStyle in value)
            {
                // A null group is dropped entirely, so its key does not appear in the output at
                // all.
                if (formComponentStyle.Value != null)
                {
                    // Write to subobject.
                    writer.WritePropertyName(formComponentStyle.Key);
                    writer.WriteStartObject();
                    // For example {"label":{"color":"red","font-size":""}} is written as
                    // {"label":{"color":"red"}}, and a group whose properties are all empty still
                    // appears, as an empty object.
                    foreach (var styleProperty in formComponentStyle.Value)
                    {
                        // Exclude empty (<c>null</c> or <c>string.Empty</c>) properties.
                        if (!string.IsNullOrEmpty(styleProperty.Value))
                        {
                            writer.WritePropertyName(styleProperty.Key);
                            writer.WriteValue(styleProperty.Value);
                        }
                    }
                    writer.WriteEndObject();
                }
            }
            writer.WriteEndObject();
        }
    }
}
