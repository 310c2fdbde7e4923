using System.Runtime.Serialization;
using System.ComponentModel;
namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The empty Namespace leaves elements unqualified. No Order is set, so XML members are
    /// expected in alphabetical order of their wire names, and elements that arrive out of order
    /// are not read into their members.
    /// </summary>
    [DataContract(Name = "variable", Namespace = "")]
    public class VariableDC
    {
        /// <summary>
        /// The wire name "variableId" differs from the property name, and clients rely on the wire
        /// name.
        /// </summary>
        [DataMember(Name = "variableId", EmitDefaultValue = false)]
        public int? MemberId { get; set; }
        /// <summary>
        /// The variable name.
        /// </summary>
        [DataMember(Name = "variableName", EmitDefaultValue = false)]
        [DefaultValue("__NA")]
        public string Name { get; set; }
        [DataMember(Name = "attributeId", EmitDefaultValue = false)]
        public int? AttributeId { get; set; }
        /// <summary>
        /// The data type of variable. Valid data types are bit, datetime, numeric, and text.
        /// </summary>
        [DataMember(Name = "type", EmitDefaultValue = false)]
        [DefaultValue("__NA")]
        public string Type { get; set; }
        /// <summary>
        /// Multiplicity of the variable. Single, multiple or unlimited.
        /// </summary>
        [DataMember(Name = "multiplicity", EmitDefaultValue = false)]
        public int? Multiplicity { get; set; }

        [DataMember(Name = "entityId", EmitDefaultValue = false)]
        public int? EntityId { get; set; }
        /// <summary>
        /// The entity name of the variable belongs to.
        /// </summary>
        [DataMember(Name = "entityName", EmitDefaultValue = false)]
        [DefaultValue("__NA")]
        public string EntityName { get; set; }
        [DataMember(Name = "entityType", EmitDefaultValue = false)]
        [DefaultValue("__NA")]
        public string EntityType { get; set; }

        /// <summary>
        /// The unique identifier of the process.
        /// </summary>
        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int? ProcessId { get; set; }
        /// <summary>
        /// The display name of the variable.
        /// </summary>
        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        [DefaultValue("__NA")]
        public string DisplayName { get; set; }
        /// <summary>
        /// The symbol representation of the variable.
        /// </summary>
        [DataMember(Name = "memberPath", EmitDefaultValue = false)]
        [DefaultValue("__NA")]
        public string MemberPath { get; set; }
        /// <summary>
        /// The list of variables that belong to the composite type variable.
        /// </summary>
        [DataMember(Name = "members", EmitDefaultValue = false)]
        public VariableDCList Members { get; set; }
        /// <summary>
        /// This is not nullable but has EmitDefaultValue false, so 0 is never written and a missing
        /// element reads back as 0.
        /// </summary>
        [DataMember(Name = "parentEntityId", EmitDefaultValue = false)]
        public int ParentEntityId { get; set; }
        [DataMember(Name = "isInSummary", EmitDefaultValue = false)]
        public bool? IsInSummary { get; set; }
        /// <summary>
        /// A null value is left out, so an unset position is not sent as 0.
        /// </summary>
        [DataMember(Name = "indexedOrderInSummary", EmitDefaultValue = false)]
        public short? IndexedOrderInSummary { get; set; }
        [DataMember(Name = "agkGuid", EmitDefaultValue = false)]
        public string agkGuid { get; set; }
        [DataMember(Name = "uniqueId", EmitDefaultValue = false)]
        public string UniqueId { get; set; }
        /// <summary>
        /// This member lacks EmitDefaultValue false, so it is always written, including when it is
        /// false.
        /// </summary>
        [DataMember(Name = "retentionEnabled")]
        public bool RetentionEnabled { get; set; }
        [DataMember(Name = "retentionDays", EmitDefaultValue = false)]
        public int? RetentionDays { get; set; }
    }
}
