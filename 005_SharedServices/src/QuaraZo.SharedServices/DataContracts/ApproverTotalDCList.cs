/*
 * Declares the approver totals list, serialized as approvertotals with approvertotal items.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "approvertotals", Namespace = "", ItemName = "approvertotal")]
    public class ApproverTotalDCList : BaseModelList<ApproverTotalDC>
    {
    }
}
