using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A submission posted through the Web API: the process to start (or the task to resume, with its action and comment)
    /// and the values of the form's attributes.
    /// </summary>
    [DataContract(Name = "submissionVariables", Namespace = "")]
    public class SubmissionVariablesDC
    {
        /// <summary>The process a new submission starts.</summary>
        [DataMember(Name = "processId")]
        public int ProcessId { get; set; }

        /// <summary>The task the submission resumes; empty for a new submission.</summary>
        [DataMember(Name = "resumeId")]
        public string resumeId { get; set; }

        /// <summary>The button text the user took on the task (submit, approve or reject).</summary>
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        /// <summary>The client's unique identifier of the submission, so that a resent one is not routed twice.</summary>
        [DataMember(Name = "uniqueId")]
        public string UniqueId { get; set; }

        /// <summary>The form as the client had it (its attributes), when the server can read the client's form.</summary>
        [DataMember(Name = "form", EmitDefaultValue = false)]
        public SubmissionFormDC FormDC { get; set; }

        [DataMember(Name = "submissions")]
        public List<SubmissionItemDC> Submissions { get; set; }
    }

    /// <summary>The value of one attribute (of one row, for a repeating one) in a posted submission.</summary>
    [DataContract(Name = "submissionItem", Namespace = "")]
    public class SubmissionItemDC
    {
        [DataMember(Name = "attributeId")]
        public int? AttributeId { get; set; }

        [DataMember(Name = "value")]
        public string SubValue { get; set; }

        /// <summary>The field type ("checkbox", "doc", ...), which says how the value is written.</summary>
        [DataMember(Name = "fieldType")]
        public string FieldType { get; set; }

        /// <summary>The row of a repeating attribute (0 or none for the first).</summary>
        [DataMember(Name = "repeatId")]
        public int? RepeatId { get; set; }
    }

    /// <summary>A form as a posted submission names it: its attributes (the designer's FormDC is the Web API's).</summary>
    [DataContract(Name = "form", Namespace = "")]
    public class SubmissionFormDC
    {
        [DataMember(Name = "attributes", EmitDefaultValue = false)]
        public AttributeDCList Attributes { get; set; }
    }

    /// <summary>An attribute (variable of the process dataset) of a form: where its value goes in the dataset.</summary>
    [DataContract(Name = "attribute", Namespace = "")]
    public class AttributeDC
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int Id { get; set; }

        [DataMember(Name = "memberId", EmitDefaultValue = false)]
        public int MemberId { get; set; }

        [DataMember(Name = "memberPath", EmitDefaultValue = false)]
        public string MemberPath { get; set; }

        [DataMember(Name = "defaultFieldType", EmitDefaultValue = false)]
        public string DefaultFieldType { get; set; }
    }

    [CollectionDataContract(Name = "attributes", Namespace = "", ItemName = "attribute")]
    public class AttributeDCList : BaseModelList<AttributeDC>
    {
    }
}
