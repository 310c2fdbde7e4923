using QuaraZo.SharedServices.DataContracts;
using System.Runtime.Serialization;

namespace SharedServices.DataContracts
{
    /// <summary>
    /// A field of a lookup rule matched to a column of the external data source (cf_field_column_mapping): a parent
    /// field that is passed to the lookup (and may trigger it) or a field the lookup populates.
    /// </summary>
    [DataContract(Name = "lookupPopulatedParentField", Namespace = "")]
    public class LookupPopulatedParentFieldDC : BaseModel
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "fieldPopulated", EmitDefaultValue = false)]
        public int? FieldPopulated { get; set; }

        [DataMember(Name = "parentField", EmitDefaultValue = false)]
        public int? ParentField { get; set; }

        [DataMember(Name = "isTrigger", EmitDefaultValue = false)]
        public bool IsTrigger { get; set; }

        [DataMember(Name = "position", EmitDefaultValue = false)]
        public int? Position { get; set; }

        [DataMember(Name = "isColumnTableExpanded", EmitDefaultValue = false)]
        public string IsColumnTableExpanded { get; set; }

        [DataMember(Name = "externalColumn", EmitDefaultValue = false)]
        public string ExternalColumn { get; set; }

        [DataMember(Name = "lookupRuleID", EmitDefaultValue = false)]
        public int? LookupRuleID { get; set; }
    }
}
