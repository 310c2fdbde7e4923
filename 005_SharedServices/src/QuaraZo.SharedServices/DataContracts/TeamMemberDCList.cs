/*
 * Collection contract that writes TeamMemberDC items as "teammember" elements inside
 * "teammembers"; TeamDC and TeamRoleDC both use it.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "teammembers", Namespace = "", ItemName = "teammember")]
    public class TeamMemberDCList : BaseModelList<TeamMemberDC>
    {
    }
}
