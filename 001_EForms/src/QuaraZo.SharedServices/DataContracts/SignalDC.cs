using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A signal of a process (cf_bp_signals): its number within the process and its name.
    /// </summary>
    [DataContract(Name = "signal", Namespace = "")]
    public class SignalDC : BaseModel
    {
        [DataMember(Name = "signalId")]
        public int SignalId { get; set; }

        [DataMember(Name = "processId")]
        public int ProcessId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
