/*
 * Pairs a list of instances with a separate totalCount, serialized as "mainInstanceResponse" with
 * no namespace; both members are written even when null.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "mainInstanceResponse", Namespace="")]
    public class MainInstanceDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "instances")]
        public MainInstanceDCList MainInstanceDCList { get; set; }
    }
}
