using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// The routing engine's answer to a routing request.
    /// </summary>
    [DataContract]
    public class RoutingResponseParameters
    {
        /// <summary>Whether the request was carried out.</summary>
        [DataMember]
        public bool ActionSuccess { get; set; }

        /// <summary>Whether the engine is throttled and the request must be kept and sent again later.</summary>
        [DataMember]
        public bool WaitForLater { get; set; }
    }
}
