/*
 * Declares the dashboard rows list, serialized as operationaldashboards with operationaldashboard
 * items.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "operationaldashboards", Namespace = "", ItemName = "operationaldashboard")]
    public class OperationalDashboardDCList : BaseModelList<OperationalDashboardDC>
    {
    }
}
