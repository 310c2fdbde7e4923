using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A page of accounts, users and groups (webapi/v1/account), with how many the query keeps where it is asked for.
    /// </summary>
    [DataContract(Name = "accountResponse", Namespace = "")]
    public class AccountDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "accounts")]
        public List<AccountDC> AccountDCList { get; set; }
    }
}
