/*
 * Serializes VolumeDC entries as a "volumes" collection, with each item named "volume".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "volumes", Namespace = "", ItemName = "volume")]
    public class VolumeDCList : BaseModelList<VolumeDC>
    {
    }
}
