using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A formula of a form: the field it fills, its expression (as written, and parsed for the browser), its place in
    /// the order of evaluation, the fields that trigger it and the process variables it reads.
    /// </summary>
    [DataContract(Name = "formula", Namespace = "")]
    public class FormulaDC
    {
        [DataMember(Name = "expression", EmitDefaultValue = false)]
        public string Expression { get; set; }

        [DataMember(Name = "parsedExpression", EmitDefaultValue = false)]
        public string ParsedExpression { get; set; }

        [DataMember(Name = "order", EmitDefaultValue = false)]
        public int? Order { get; set; }

        [DataMember(Name = "populatedField")]
        public int PopulatedField { get; set; }

        [DataMember(Name = "triggerFields", EmitDefaultValue = false)]
        public List<int> TriggerFields { get; set; }

        [DataMember(Name = "datasetOperands", EmitDefaultValue = false)]
        public List<int> DatasetOperands { get; set; }

        [DataMember(Name = "errorType", EmitDefaultValue = false)]
        public string ErrorType { get; set; }

        [DataMember(Name = "disableOnReadonly")]
        public bool DisableOnReadonly { get; set; }
    }

    [CollectionDataContract(Name = "formulas", Namespace = "", ItemName = "formula")]
    public class FormulaDCList : BaseModelList<FormulaDC>
    {
    }
}
