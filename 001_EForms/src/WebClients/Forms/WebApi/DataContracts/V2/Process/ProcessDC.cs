/*
 * Data contract for a process entry, for example one item of SubProcessDCList, serialized as a
 * process element with no namespace. Members with EmitDefaultValue false are left out when null.
 * IsDeleted and IsActivated have no such setting, so false is always written for them.
 */
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [DataContract(Name = "process", Namespace = "")]
    public class ProcessDC
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string Name { get; set; }

        [DataMember(Name = "parentId", EmitDefaultValue = false)]
        public int? ParentId { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false)]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string Type { get; set; }

        /// <summary>
        /// Written as routingObject, singular, unlike routingObjects in TopLevelProcessDC.
        /// </summary>
        [DataMember(Name = "routingObject", EmitDefaultValue = false)]
        public QuaraZo.SharedServices.DataContracts.RoutingObjectDC RoutingObject { get; set; }

        [DataMember(Name = "processStyle", EmitDefaultValue = false)]
        public string ProcessStyle { get; set; }

        [DataMember(Name = "uniqueId", EmitDefaultValue = false)]
        public string UniqueId { get; set; }

        [DataMember(Name = "isDeleted")]
        public bool IsDeleted { get; set; }

        [DataMember(Name = "isActivated")]
        public bool IsActivated { get; set; }
    }
}
