/*
 * Collection contract writing TeamRoleDC items as "teamrole" elements within "teamroles".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "teamroles", Namespace = "", ItemName = "teamrole")]
    public class TeamRoleDCList : BaseModelList<TeamRoleDC>
    {
    }
}
