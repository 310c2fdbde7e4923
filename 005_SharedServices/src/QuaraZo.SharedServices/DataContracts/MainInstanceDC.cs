/*
 * Describes one process instance for serialization as an "instance" element with no XML namespace:
 * identifiers, initiator, dates, status, current steps, tasks and worker instances. Nullable
 * members let callers leave fields unset, and members marked EmitDefaultValue = false are left out
 * of the output while they hold null or their default.
 */
using QuaraZo.EntityModels;
using WebApi = E_Forms.WebApi;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "instance", Namespace = "")]
    public class MainInstanceDC
    {
        [DataMember(Name = "id")]
        public int? ID { get; set; }

        [DataMember(Name = "refId")]
        public int? RefId { get; set; }

        [DataMember(Name = "processId")]
        public int? ProcessId { get; set; }

        [DataMember(Name = "initiator")]
        public UserDC Initiator { get; set; }

        [DataMember(Name = "startDate")]
        public DateTime? StartDate { get; set; }

        [DataMember(Name = "endDate")]
        public DateTime? EndDate { get; set; }

        [DataMember(Name = "status")]
        public int? Status { get; set; }

        /// <summary>
        /// The DefaultValue attribute is only metadata and does not assign the property, so Title
        /// starts as null. Because EmitDefaultValue is not false here, a null title is still
        /// written.
        /// </summary>
        [DataMember(Name = "title")]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string Title { get; set; }

        [DataMember(Name = "currentStepNames", EmitDefaultValue = false)]
        public string[] CurrentStepNames { get; set; }

        [DataMember(Name = "timeAgobyLastUpdate", EmitDefaultValue = false)]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string TimeAgoByLastUpdate { get; set; }

        [DataMember(Name = "timeAgobyLastUpdateDetail", EmitDefaultValue = false)]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string TimeAgoByLastUpdateDetail { get; set; }

        [DataMember(Name = "lastUpdateTime", EmitDefaultValue = false)]
        public DateTime? LastUpdateTime { get; set; }

        [DataMember(Name = "tasks", EmitDefaultValue = false)]
        public TaskDCList Tasks { get; set; }

        [DataMember(Name = "bpId", EmitDefaultValue = false)]
        public int? BPID { get; set; }

        [DataMember(Name = "workerInstances", EmitDefaultValue = false)]
        public WorkerInstanceDCList WorkerInstances { get; set; }

        [DataMember(Name = "bpName", EmitDefaultValue = false)]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string BPName { get; set; }

        [DataMember(Name = "myLastActionTime", EmitDefaultValue = false)]
        public DateTime? MyLastActionTime { get; set; }

        /// <summary>
        /// Because EmitDefaultValue is false, a false value is omitted, so a reader should treat a
        /// missing dataAdminRights as false.
        /// </summary>
        [DataMember(Name = "dataAdminRights", EmitDefaultValue = false)]
        public bool DataAdminRights { get; set; }

        /// <summary>
        /// Not a data member, so the contract serializer never writes or reads it.
        /// </summary>
        public bool HasStartDate { get; set; }

        public MainInstanceDC()
        {
            // Only instances built in code get true here; the data contract serializer does not
            // run constructors when it deserializes, so an instance it creates keeps false.
            HasStartDate = true;
        }
    }
}
