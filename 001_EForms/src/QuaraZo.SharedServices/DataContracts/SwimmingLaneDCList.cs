/*
 * Serializes SwimmingLaneDC entries as a "swimmingLanes" collection, with each item named
 * "swimmingLane".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "swimmingLanes", Namespace = "", ItemName = "swimmingLane")]
    public class SwimmingLaneDCList : BaseModelList<SwimmingLaneDC>
    {
    }
}
