using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>What the form generator reads of a field beside its definition: its variable, and the newer input settings.</summary>
    public partial class Field
    {
        /// <summary>
        /// The id of the field's variable (cf_fields.attribute_id), null for a field without one. In a process file it follows the
        /// older attributeID, which the import renames to attributeId, so that the members after it are still read.
        /// </summary>
        [DataMember(Order = 35, Name = "attributeId", EmitDefaultValue = false)]
        public int? AttributeId { get; set; }

        /// <summary>The type of the field's variable ("number", "currency", "text" ...).</summary>
        [DataMember(Order = 43, Name = "attributeType", EmitDefaultValue = false)]
        public string AttributeType { get; set; }

        /// <summary>The path of the field's variable ("123.456": member ids from the top-level variable, with repeat indexes).</summary>
        [DataMember(Order = 44, Name = "memberPath", EmitDefaultValue = false)]
        public string MemberPath { get; set; }

        [DataMember(Order = 45, Name = "memberId", EmitDefaultValue = false)]
        public int MemberId { get; set; }

        /// <summary>The name of the field's variable ("geoNumber" for the inputs of a geolocation, set as the form is written).</summary>
        [DataMember(Order = 46, Name = "memberName", EmitDefaultValue = false)]
        public string MemberName { get; set; }

        /// <summary>The field an input belongs to (the geolocation of its latitude and longitude inputs), set as the form is written.</summary>
        public int ParentFieldId { get; set; }

        [DataMember(Order = 47, Name = "allowQR", EmitDefaultValue = false)]
        public bool AllowQR { get; set; }

        [DataMember(Order = 48, Name = "hideSectionLabel", EmitDefaultValue = false)]
        public bool HideSectionLabel { get; set; }

        /// <summary>Whether the field repeats (its variable is a collection's).</summary>
        public bool IsRepeatable { get { return isRepeatable == "Yes"; } set { isRepeatable = value ? "Yes" : "No"; } }

        /// <summary>Whether a date field shows the time too (cf_fields.show_time).</summary>
        [DataMember(Order = 60, Name = "showTime", EmitDefaultValue = false)]
        public bool ShowTime { get; set; }

        [DataMember(Order = 49, Name = "isSeparatorEnabled", EmitDefaultValue = false)]
        public bool IsSeparatorEnabled { get; set; }

        [DataMember(Order = 50, Name = "isNumberStringUsedAsText", EmitDefaultValue = false)]
        public bool IsNumberStringUsedAsText { get; set; }

        /// <summary>Whether a signature field loads the user's saved signature (else it is signed in person).</summary>
        [DataMember(Order = 51, Name = "loadDefaultSignature", EmitDefaultValue = false)]
        public bool LoadDefaultSignature { get; set; }

        [DataMember(Order = 52, Name = "maxDecimalPlaces", EmitDefaultValue = false)]
        public int? MaxDecimalPlaces { get; set; }

        /// <summary>Whether the field shows the value an earlier submission gave it.</summary>
        [DataMember(Order = 53, Name = "isPreviousDataPreserved", EmitDefaultValue = false)]
        public bool IsPreviousDataPreserved { get; set; }

        /// <summary>Reads the members above from the field's row and its variable.</summary>
        private void GetFormGeneratorDataFromDb(cf_fields cfField)
        {
            AttributeId = cfField.attribute_id;
            AttributeType = cfField.cf_bp_dataset?.attribute_type;
            MemberPath = cfField.MemberPath ?? cfField.cf_bp_dataset?.member_path;
            MemberId = cfField.cf_bp_dataset?.member_id ?? 0;
            MemberName = cfField.cf_bp_dataset?.member?.name;
            AllowQR = cfField.allow_QR != 0;
            HideSectionLabel = cfField.hide_section_label.GetValueOrDefault() != 0;
            IsSeparatorEnabled = cfField.IsSeparatorEnabled;
            IsNumberStringUsedAsText = IsSet(cfField.IsNumberStringUsedAsText);
            LoadDefaultSignature = IsSet(cfField.SignatureOptionLoadDefaultSignature);
            MaxDecimalPlaces = cfField.max_decimal_digits;
            IsPreviousDataPreserved = cfField.IsPreviousDataPreserved;
        }

        /// <summary>The choices <paramref name="choices"/> (a field's JSON list, as a submission kept them) of a field of type <paramref name="type"/>.</summary>
        public static OptionLabelDictionary GetAndProcessFieldChoices(string choices, string type)
        {
            return GetAndProcessFieldChoices(new cf_fields { choices = choices, type = type });
        }

        /// <summary>A setting kept as text: "True"/"1" is set.</summary>
        private static bool IsSet(string value)
        {
            bool b;
            return value == "1" || (bool.TryParse(value, out b) && b);
        }
    }
}
