using System.Collections.Generic;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    public static class FieldChoicesExtensions
    {
        /// <summary>The field's choices (text to value, texts made unique), empty when it has none.</summary>
        public static Dictionary<string, string> GetAndProcessFieldChoices(this cf_fields field)
        {
            return Field.GetAndProcessFieldChoices(field) ?? new OptionLabelDictionary();
        }
    }
}
