/*
 * A page of dashboards together with a total count, serialized as "dashboardResponse".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "dashboardResponse", Namespace = "")]
    public class DashboardDCListResponse
    {
        /// <summary>
        /// TotalCount does not set EmitDefaultValue = false, so a null count is still written out.
        /// </summary>
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "dashboards")]
        public DashboardDCList DashboardDCList { get; set; }
    }
}
