/*
 * The reports a user lists, serialized as "reports" with one "report" item each.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "reports", Namespace = "", ItemName = "report")]
    public class ReportDCList : BaseModelList<ReportDC>
    {
    }
}
