using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// New values of an instance's variables, set from the task manager: the values, the attachments to remove
    /// (session attachment ids, comma separated), the upload session they were added in and the comment.
    /// </summary>
    [DataContract(Name = "updateVariableValue", Namespace = "")]
    public class UpdateVariableValueDC
    {
        [DataMember(Name = "instanceId")]
        public int InstanceId { get; set; }

        [DataMember(Name = "uniqueId")]
        public string UniqueId { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        [DataMember(Name = "attachmentToRemove")]
        public string AttachmentToRemove { get; set; }

        [DataMember(Name = "variableList")]
        public List<VariableValueDC> VariableList { get; set; }
    }

    /// <summary>
    /// The values of one variable (its attribute), one a row.
    /// </summary>
    [DataContract(Name = "variableValue", Namespace = "")]
    public class VariableValueDC
    {
        [DataMember(Name = "attributeId")]
        public int AttributeId { get; set; }

        [DataMember(Name = "values")]
        public List<string> Values { get; set; }
    }
}
