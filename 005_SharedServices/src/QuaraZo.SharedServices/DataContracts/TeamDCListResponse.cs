/*
 * Response that pairs a list of teams with a nullable total count, written as "teamResponse" with
 * "totalCount" and "teams".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "teamResponse", Namespace = "")]
    public class TeamDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "teams")]
        public TeamDCList TeamDCList { get; set; }
    }
}
