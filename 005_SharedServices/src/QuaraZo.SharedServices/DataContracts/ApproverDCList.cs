/*
 * Declares the approvers list, serialized as a collection named approvers with approver items.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "approvers", Namespace = "", ItemName = "approver")]
    public class ApproverDCList : BaseModelList<ApproverDC>
    {
    }
}
