using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class OperationalDashboardController : MainController
    {

        /// <summary>
        /// This method is calling OperationalDashboardServices.Get with a bunch of include to retrieve as much information as possible
        /// Include can be identified by type.
        /// If no type specified, will include all tabs' data.
        /// format like localhost/webapi/version1/operationalDashboard?bpid=1&include=instanceSummary&taskByTeamSortBy=all&taskByUserSortBy=all
        /// </summary>
        [ActionName("DefaultWebApiAction")]
        public OperationalDashboardDCListResponse Get(int bpid, 
            string include = "name,operationalDashboards,totalInProgress,totalSuspended,userTaskInProgress,userTaskSuspended,milestoneTotals,userTotals,userTotalAvailable,teamTotals,teamTotalUnassigned,dashboardId,isAdmin,taskRunningTotals,instanceByMilestone,instanceSummary", 
            string taskByTeamSortBy = "all", string taskByUserSortBy = "all", int userTaskFilterBy = -1, string filter = "{}")
        {
            // The default include lists every section, so omitting include returns every tab's
            // data. The filter defaults to an empty JSON object.
            return new OperationalDashboardServices(_WebApiContext, "all", filter).Get(bpid, include, taskByTeamSortBy, taskByUserSortBy, userTaskFilterBy, false);
        }
    }
}
