/*
 * The dashboards a user lists, serialized as "dashboards" with one "dashboard" item each.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "dashboards", Namespace = "", ItemName = "dashboard")]
    public class DashboardDCList : BaseModelList<DashboardDC>
    {
    }
}
