/*
 * Collection contract writing UserDC items as "user" elements inside "users".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "users", Namespace = "", ItemName = "user")]
    public class UserDCList : BaseModelList<UserDC>
    {
    }
}
