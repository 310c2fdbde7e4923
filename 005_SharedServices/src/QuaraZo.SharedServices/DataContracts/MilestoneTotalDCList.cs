/*
 * Declares the milestone totals list, serialized as milestonetotals with milestonetotal items.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "milestonetotals", Namespace = "", ItemName = "milestonetotal")]
    public class MilestoneTotalDCList : BaseModelList<MilestoneTotalDC>
    {
    }
}
