/*
 * A plain serializable record linking a populated field to its parent field, with a lookup rule
 * id, an external column and a trigger flag; it has no database mapping of its own.
 */
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "lookuppopulatedparentfield", Namespace = "")]
    public class LookupPopulatedParentField : BaseModel
    {
        [DataMember(Order = 0, Name = "fieldPopulated", EmitDefaultValue = false)]
        public int? FieldPopulated { get; set; }

        [DataMember(Order = 1, Name = "parentfield", EmitDefaultValue = false)]
        public int? ParentField { get; set; }

        /// <summary>
        /// EmitDefaultValue is false on every member, so a false flag, a zero rule id and null
        /// values are all left out of the output.
        /// </summary>
        [DataMember(Order = 2, Name = "isTrigger", EmitDefaultValue = false)]
        public bool IsTrigger { get; set; }

        [DataMember(Order = 3, Name = "lookupRuleID", EmitDefaultValue = false)]
        public int LookupRuleID { get; set; }
        
        [DataMember(Order = 4, Name = "externalColumn", EmitDefaultValue = false)]
        public string ExternalColumn { get; set; }

        public LookupPopulatedParentField()
        {
        }
    }
}
