/*
 * Pairs a list of swimming lanes with a total count. Neither member sets EmitDefaultValue, so a
 * null TotalCount or list is still written, as a null value.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "swimmingLaneResponse", Namespace = "")]
    public class SwimmingLaneDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "swimmingLanes")]
        public SwimmingLaneDCList SwimmingLaneDCList { get; set; }
    }
}
