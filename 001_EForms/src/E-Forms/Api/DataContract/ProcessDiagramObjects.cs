using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// A swimming lane of a process diagram as the process definition carries it (cf_bp_swimming_lanes).
    /// </summary>
    [DataContract(Name = "swimmingLane", Namespace = "")]
    public class SwimmingLane
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int SwimmingLaneId { get; set; }

        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int ProcessId { get; set; }

        [DataMember(Name = "isDeleted", EmitDefaultValue = false)]
        public bool IsDeleted { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "bgColor", EmitDefaultValue = false)]
        public string BackgroundColor { get; set; }

        [DataMember(Name = "configJson", EmitDefaultValue = false)]
        public string ConfigJson { get; set; }

        [DataMember(Name = "endsAt", EmitDefaultValue = false)]
        public string EndsAt { get; set; }
    }

    /// <summary>
    /// An object of a process diagram that is not run (cf_bp_non_executables) as the process definition carries it.
    /// </summary>
    [DataContract(Name = "nonExecutable", Namespace = "")]
    public class NonExecutable
    {
        [DataMember(Name = "objectId", EmitDefaultValue = false)]
        public int ObjectId { get; set; }

        [DataMember(Name = "definitionJson", EmitDefaultValue = false)]
        public string DefinitionJson { get; set; }

        [DataMember(Name = "styleJson", EmitDefaultValue = false)]
        public string StyleJson { get; set; }
    }
}
