using System.Collections.Generic;

namespace E_Forms.Classes
{
    public partial class FieldValue
    {
        /// <summary>A copy of <paramref name="other"/> (its values in a list of their own).</summary>
        public FieldValue(FieldValue other)
        {
            this.AlternativeValue = other.AlternativeValue;
            this.values = new List<string>(other.values);
            this.IsDefaultValue = other.IsDefaultValue;
            this.FieldType = other.FieldType;
            this.Choices = other.Choices;
            this.isMissingFromSubmittedDraft = other.isMissingFromSubmittedDraft;
        }

        /// <summary>The choices the field had when its value was saved (a choice field filled from the process data).</summary>
        public string Choices { get; set; }

        /// <summary>The field has no value in the draft that was submitted, so the value shown comes from elsewhere.</summary>
        public bool isMissingFromSubmittedDraft { get; set; }

        public void ClearValues()
        {
            this.values.Clear();
        }
    }
}
