using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// The data of one submission: its header, the value of each variable, and the choices the form offered.
    /// </summary>
    [DataContract]
    public class SubmissionDataSet
    {
        /// <summary>Who submitted, when and how.</summary>
        [DataMember]
        public SubmissionHeaderData HeaderData { get; set; }

        /// <summary>The submitted values, one per variable and row.</summary>
        [DataMember]
        public SubmissionAttributeData[] AttributeDataSet { get; set; }

        /// <summary>The choices of the choice fields, by field key.</summary>
        [DataMember]
        public Dictionary<string, SubmissionChoiceData> ChoiceDataSet { get; set; }
    }
}
