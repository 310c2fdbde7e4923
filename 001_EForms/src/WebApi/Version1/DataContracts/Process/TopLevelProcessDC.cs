/*
 * Data contract for one top-level process, serialized as a process element with no namespace. It
 * gathers identity and display settings with nested collections such as start modes,
 * sub-processes, forms, attributes, milestones and swimming lanes. Every member sets
 * EmitDefaultValue false, so any member left null is dropped from the output. Because Id and
 * StartingEntityId are nullable, a zero value is still written and stays distinct from an absent
 * one.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.Api.InternalObject;
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContracts
{
    [DataContract(Name = "process", Namespace = "")]
    public class TopLevelProcessDC
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id
        {
            get;
            set;
        }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string Name
        {
            get;
            set;
        }

        [DataMember(Name = "startModes", EmitDefaultValue = false)]
        public List<ProcessStartMode> StartModeList
        {
            get;
            set;
        }

        /// <summary>
        /// Written as routingObjects, plural, whereas ProcessDC writes its routing object as
        /// routingObject; clients must match each name.
        /// </summary>
        [DataMember(Name = "routingObjects", EmitDefaultValue = false)]
        public QuaraZo.SharedServices.DataContracts.RoutingObjectDC RoutingObject
        {
            get;
            set;
        }

        /// <summary>
        /// Serialized through SubProcessDCList, so each child appears as a process element inside
        /// subProcesses.
        /// </summary>
        [DataMember(Name = "subProcesses", EmitDefaultValue = false)]
        public SubProcessDCList SubProcessDCList
        {
            get;
            set;
        }

        [DataMember(Name = "forms", EmitDefaultValue = false)]
        public QuaraZo.SharedServices.DataContracts.FormDCList FormDCList { get; set; }

        [DataMember(Name = "attributes", EmitDefaultValue = false)]
        public AttributeDCList AttributeDCList
        {
            get;
            set;
        }

        /// <summary>
        /// This member and the two after it use snake_case output names, unlike the camelCase names
        /// around them; clients must match these exact names.
        /// </summary>
        [DataMember(Name = "customized_title", EmitDefaultValue = false)]
        public string CustomTitle
        {
            get;
            set;
        }

        [DataMember(Name = "tz_setting", EmitDefaultValue = false)]
        public string TimeZone
        {
            get;
            set;
        }

        [DataMember(Name = "starting_entity_id", EmitDefaultValue = false)]
        public int? StartingEntityId { get; set; }

        [DataMember(Name = "processStyle", EmitDefaultValue = false)]
        public string ProcessStyle { get; set; }

        [DataMember(Name = "uniqueId", EmitDefaultValue = false)]
        public string UniqueId { get; set; }

        [DataMember(Name = "milestones", EmitDefaultValue = false)]
        public QuaraZo.SharedServices.DataContracts.MilestoneDCList MilestoneDCList { get; set; }

        [DataMember(Name = "swimmingLanes", EmitDefaultValue = false)]
        public QuaraZo.SharedServices.DataContracts.SwimmingLaneDCList SwimmingLaneDCList { get; set; }
    }
}
