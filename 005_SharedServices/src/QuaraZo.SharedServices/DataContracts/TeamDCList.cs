/*
 * Collection contract that writes TeamDC items as "team" elements inside "teams".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "teams", Namespace = "", ItemName = "team")]
    public class TeamDCList : BaseModelList<TeamDC>
    {
    }
}
