using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The accounts that can be added to a team as members (team/Member), a page of them.
    /// </summary>
    [DataContract(Name = "teamMemberAccountResponse", Namespace = "")]
    public class TeamMemberAccountDCListResponse
    {
        [DataMember(Name = "accounts")]
        public List<AccountDC> AccountDCList { get; set; }
    }
}
