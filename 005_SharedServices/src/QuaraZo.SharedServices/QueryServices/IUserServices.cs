using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Converts users and their snapshots into user data contracts with the fields the query selects.
    /// </summary>
    public interface IUserServices : IApiQueryServices
    {
        UserDC ConvertToDataContract(cf_users user, string draft_sort);
        UserDC ConvertToDataContract(cf_user_snapshot user, string draft_sort);
    }
}
