/*
 * The bulk action outcomes, serialized as a "results" element with one "result" element for each
 * BulkActionResultDC.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "results", Namespace = "", ItemName = "result")]
    public class BulkActionResultDCList : BaseModelList<BulkActionResultDC>
    {
    }
}
