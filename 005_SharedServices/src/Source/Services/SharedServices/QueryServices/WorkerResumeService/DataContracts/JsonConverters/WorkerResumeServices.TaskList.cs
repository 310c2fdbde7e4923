using System;
using System.Globalization;
using System.Linq.Expressions;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WorkerResumeServices
    {
        /// <summary>
        /// The task list of the older Web API (the aggregated task mail reads it): the tasks available to the members
        /// <paramref name="filterByMemberOfList"/>, of the initiator, team and task (step) name given, due between the
        /// bounds (dates; empty: open), sorted by <paramref name="orderBy"/> (else <paramref name="sort"/>) then
        /// <paramref name="thenby"/>, <paramref name="pageNumber"/> of them (-1: all) from <paramref name="pageStartIndex"/>.
        /// A <paramref name="keyword"/> is looked for in the step, business process, instance and initiator names, any of
        /// them with <paramref name="filterOr"/>. With <paramref name="onlyTotalCount"/> the response also counts all the
        /// tasks that match.
        /// </summary>
        public WorkerResumeDCListResponse Get(IWebApiContext webApiContext, int pageNumber, int pageStartIndex, string sort, string thenby,
            string filterByMemberOfList, string filterByInitiator, string filterByTeam, string filterByTaskName,
            string filterByDueDateLowerBound, string filterByDueDateUpperBound, string keyword, bool onlyTotalCount, string orderBy, bool filterOr)
        {
            var appContext = webApiContext.AppContext;
            UpdateApprovalList(webApiContext);

            bool byKeyword = !string.IsNullOrEmpty(keyword);
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where = GetFilterCriteria(appContext, byKeyword ? keyword : filterByTaskName,
                byKeyword ? keyword : "", byKeyword ? keyword : "", byKeyword ? keyword : filterByInitiator, filterByMemberOfList, "", filterByTeam, "",
                byKeyword && filterOr, "");
            DateTime bound;
            if (DateTime.TryParse(filterByDueDateLowerBound, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out bound))
            {
                where = where.And(wr => wr.due_date >= bound);
            }
            DateTime upperBound;
            if (DateTime.TryParse(filterByDueDateUpperBound, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out upperBound))
            {
                where = where.And(wr => wr.due_date <= upperBound);
            }

            var response = new WorkerResumeDCListResponse { WorkerResumeDCList = new WorkerResumeDCList() };
            foreach (var cf_itr in GetViewListQuery(where, appContext, pageNumber, pageStartIndex, string.IsNullOrEmpty(orderBy) ? sort : orderBy, thenby, "", webApiContext.CurrentLogonUserStub))
            {
                response.WorkerResumeDCList.Add(ConvertToDataContract(webApiContext, cf_itr));
            }
            if (onlyTotalCount)
            {
                response.TotalCount = _WorkerResumeQueryObject.DoQueryForCounts(where, appContext);
            }
            return response;
        }
    }
}
