/*
 * Collection contract that writes UserDC items as user elements under users.
 */
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;

namespace E_Forms.WebApi.Version1.DataContract
{
    [CollectionDataContract(Name = "users", ItemName = "user", Namespace = "")]
    public class UserDCList : BaseModelList<UserDC>
    {
    }
}
