using System.Runtime.Serialization;

namespace QuaraZo.Routing
{
    /// <summary>
    /// An object of a business process's routing diagram as the process designer defines it: the flow objects (steps)
    /// and the objects between them, each read from its definition JSON (cf_bp_steps.definition_json), whose "__type"
    /// member names its kind.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(FlowObject))]
    public abstract class RoutingObject
    {
        /// <summary>The object's name as the designer shows it.</summary>
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        /// <summary>The process (cf_bp_processes.process_id) whose diagram holds the object.</summary>
        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int ProcessId { get; set; }
    }
}
