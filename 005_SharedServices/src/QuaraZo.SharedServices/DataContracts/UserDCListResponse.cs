/*
 * Response that pairs a list of users with a nullable total count, written as "userResponse" with
 * "totalCount" and "users".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "userResponse", Namespace = "")]
    public class UserDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "users")]
        public UserDCList UserDCList { get; set; }
    }
}
