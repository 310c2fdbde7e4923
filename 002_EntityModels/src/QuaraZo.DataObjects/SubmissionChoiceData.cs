using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// The choices that a choice field offered when the form was submitted (e.g. filled by a script).
    /// </summary>
    [DataContract]
    public class SubmissionChoiceData
    {
        /// <summary>The field.</summary>
        [DataMember]
        public int FieldId { get; set; }

        /// <summary>The row of a repeating set.</summary>
        [DataMember]
        public int RepeatId { get; set; }

        /// <summary>The variable of the field (-1: none).</summary>
        [DataMember]
        public int AttributeId { get; set; }

        /// <summary>The choices, as the form sent them.</summary>
        [DataMember]
        public string Choices { get; set; }

        /// <summary>Where the choices came from (e.g. "script").</summary>
        [DataMember]
        public string Type { get; set; }
    }
}
