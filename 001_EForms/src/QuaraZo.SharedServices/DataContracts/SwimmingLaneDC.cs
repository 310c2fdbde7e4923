/*
 * Describes one swimming lane for transfer. Every member is nullable or a reference, and each is
 * marked EmitDefaultValue = false. Any member left null is therefore dropped from the serialized
 * output, so a response or an update can carry only the fields that were filled.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A swimming lane of a process diagram (cf_bp_swimming_lanes).
    /// </summary>
    [DataContract(Name = "swimmingLane", Namespace = "")]
    public class SwimmingLaneDC : BaseModel
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int? ProcessId { get; set; }

        /// <summary>
        /// The default of bool? is null, not false. An explicit false is still written, and so is
        /// an SOrder of 0.
        /// </summary>
        [DataMember(Name = "isDeleted", EmitDefaultValue = false)]
        public bool? IsDeleted { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "bgColor", EmitDefaultValue = false)]
        public string BgColor { get; set; }

        [DataMember(Name = "sOrder", EmitDefaultValue = false)]
        public int? SOrder { get; set; }

        [DataMember(Name = "endsAt", EmitDefaultValue = false)]
        public string EndsAt { get; set; }
    }
}
