using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The signals of a process and the number the next new signal takes.
    /// </summary>
    [DataContract(Name = "signalResponse", Namespace = "")]
    public class SignalDCListResponse
    {
        [DataMember(Name = "signals")]
        public SignalDCList SignalDCList { get; set; }

        [DataMember(Name = "nextAvailableId")]
        public int NextAvailableId { get; set; }
    }
}
