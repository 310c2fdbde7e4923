using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>What the form designer's field lists read of a field.</summary>
    public partial class Field
    {
        /// <summary>The field's choices as its type gives them (for a list of the fields a rule can test).</summary>
        public OptionLabelDictionary OptionLabelEx { get; set; }

        /// <summary>Whether the field's variable is shown in the summary of its table or collection (cf_bp_dataset.is_user_in_summary).</summary>
        [DataMember(Order = 54, Name = "isUserInSummary", EmitDefaultValue = false)]
        public bool IsUserInSummary { get; set; }

        /// <summary>Reads what identifies the field to the designer: its id, label, type, format, variable and choices.</summary>
        public void GetBasicDataFromDb(cf_fields cfField)
        {
            FieldId = cfField.field_id;
            Label = cfField.label;
            Type = cfField.type;
            Format = cfField.format;
            MemberName = cfField.cf_bp_dataset?.member?.name;
            IsUserInSummary = cfField.cf_bp_dataset?.is_user_in_summary > 0;
            OptionLabelEx = GetAndProcessFieldChoices(cfField);
        }
    }
}
