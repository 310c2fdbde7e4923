/*
 * Serves two HTTP actions: a GET that clamps paging values and passes every list option to a
 * report query service built from the shared web API context, and a POST that stores the caller's
 * chosen result columns for a bpid, keyed by the SID of the current request's identity.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Mime;
using System.Web;
using System.Web.Http;
using E_Forms.WebApi.Version1;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class ReportController : MainController
    {
        [ActionName("DefaultWebApiAction")]
        public QuaraZo.SharedServices.DataContracts.ReportDCListResponse Get(string filterByProcess, string filterByName, int includeMode = 1, string nameFilterInclude = "report,process,creator", string sortBy = "isFavorite_des", string thenSortBy = "", string include = "reports,totalCount", int limit = 20, int offset = 0, bool scheduleReportPicker=false)
        {
            // Negative paging values are raised to zero before the query, so limit -5 with offset
            // -1 becomes 0 and 0.
            if (limit < 0)
            {
                limit = 0;
            }
            if (offset < 0)
            {
                offset = 0;
            }
            QueryServices.ReportServices q = new QueryServices.ReportServices(_WebApiContext, "all");
            return q.Get(filterByProcess, filterByName, includeMode, nameFilterInclude, sortBy, thenSortBy, include, limit, offset, scheduleReportPicker);
        }

        [ActionName("SetResultColumns")]
        [HttpPost]
        public void SaveResultColumnSettings(int bpid, [FromBody]List<string> columns)
        {
            // The cast requires the request's identity to be an ObnevioIdentity, otherwise it
            // throws InvalidCastException.
            string sid = ((ObnevioIdentity)HttpContext.Current.User.Identity).SID;
            cf_user_profile_by_bp.SetShownColumnList(_WebApiContext.AppContext, bpid, columns, sid);
        }
    }
}
