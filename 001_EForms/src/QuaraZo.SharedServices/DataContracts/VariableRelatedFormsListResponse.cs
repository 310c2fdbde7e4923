using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The forms of a process that use each of the given variables (VariableService.GetVariableRelatedFormsList), and
    /// whether a field rule or a lookup rule of the form uses it.
    /// </summary>
    [DataContract(Name = "variableRelatedFormsList", Namespace = "")]
    public class VariableRelatedFormsListResponse
    {
        [DataMember(Name = "formList")]
        public List<VariableRelatedForms> FormList { get; set; } = new List<VariableRelatedForms>();
    }

    [DataContract(Name = "variableRelatedForms", Namespace = "")]
    public class VariableRelatedForms
    {
        [DataMember(Name = "variableId")]
        public int VariableId { get; set; }

        [DataMember(Name = "variableName")]
        public string VariableName { get; set; }

        [DataMember(Name = "formDetails")]
        public List<VariableFormDetails> FormDetails { get; set; } = new List<VariableFormDetails>();
    }

    [DataContract(Name = "variableFormDetails", Namespace = "")]
    public class VariableFormDetails
    {
        [DataMember(Name = "formName")]
        public string FormName { get; set; }

        [DataMember(Name = "hasFieldRule")]
        public bool HasFieldRule { get; set; }

        [DataMember(Name = "hasLookupRule")]
        public bool HasLookupRule { get; set; }
    }
}
