using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A group as its members page shows it (webapi/v1/account/groupinfo): the group, a page of its members and how many
    /// members the filter keeps.
    /// </summary>
    [DataContract(Name = "groupInfo", Namespace = "")]
    public class GroupInfoDC
    {
        [DataMember(Name = "group")]
        public AccountDC Group { get; set; }

        [DataMember(Name = "members")]
        public List<AccountDC> Members { get; set; }

        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }
    }
}
