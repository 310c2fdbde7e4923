/*
 * Serializes SecurityDC entries as a "viewers" collection, with each item named "viewer".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "viewers", Namespace = "", ItemName = "viewer")]
    public class SecurityDCList : BaseModelList<SecurityDC>
    {
    }
}
