using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace E_Forms.Classes
{
    /// <summary>What a lookup rule's run gives a field besides its values: how and when it ran, and the limits the values are held to.</summary>
    public partial class FieldPopulation
    {
        /// <summary>The values fill a table or collection: it gets as many rows as there are values.</summary>
        [DataMember(Order = 5, Name = "expandColTable", EmitDefaultValue = false)]
        public bool ExpandColTable { get; set; }

        /// <summary>The trigger fields' values (by field key) the lookup ran on; a population whose triggers no longer match is not used.</summary>
        [DataMember(Order = 6, Name = "triggerValues", EmitDefaultValue = false)]
        public Dictionary<string, string> TriggerValues { get; set; }

        /// <summary>The values fill a field of a repeating section (one value a row), kept with the field's read-only values.</summary>
        [DataMember(Order = 12, Name = "repeatPopulation", EmitDefaultValue = false)]
        public bool RepeatPopulation { get; set; }

        /// <summary>The lookup ran when the form was loaded, without a trigger field.</summary>
        [DataMember(Order = 7, Name = "isAutoPopulate", EmitDefaultValue = false)]
        public bool IsAutoPopulate { get; set; }

        /// <summary>The lookup ran on the start event's form (a new submission).</summary>
        [DataMember(Order = 8, Name = "isStartEvent", EmitDefaultValue = false)]
        public bool IsStartEvent { get; set; }

        /// <summary>The decimal places a number field's value is rounded to.</summary>
        [DataMember(Order = 9, Name = "precision", EmitDefaultValue = false)]
        public int? Precision { get; set; }

        /// <summary>The most characters the field's value may have.</summary>
        [DataMember(Order = 10, Name = "charLimit", EmitDefaultValue = false)]
        public int? CharLimit { get; set; }

        /// <summary>A drop-down's own choices, kept besides the looked-up values.</summary>
        [DataMember(Order = 11, Name = "definedChoices", EmitDefaultValue = false)]
        public List<string> DefinedChoices { get; set; }

        /// <summary>The values the field may be submitted with: the looked-up values (of a single field) and the drop-down's own choices.</summary>
        [IgnoreDataMember]
        public List<string> ValidationFieldValues
        {
            get { return ExpandColTable ? new List<string>(DefinedChoices ?? new List<string>()) : FieldValues.Concat(DefinedChoices ?? new List<string>()).ToList(); }
        }

        /// <summary>The values of the rows the lookup made, where its values fill a table or collection (one a row).</summary>
        [IgnoreDataMember]
        public List<string> ExpandedValidationFieldValues
        {
            get { return ExpandColTable ? new List<string>(FieldValues) : new List<string>(); }
        }
    }
}
