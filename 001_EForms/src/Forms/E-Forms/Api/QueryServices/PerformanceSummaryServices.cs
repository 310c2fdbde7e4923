/*
 * Builds one performance dashboard for a process by running an instance-level service and a
 * task-level service with the same fields, filter and limit, then merging their results. Only the
 * sections the field selector asks for are copied into a new contract. Trend metrics come from the
 * task-level result when the filter asks for a task-level summary, and from the instance-level
 * result otherwise.
 */
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System.Web;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class PerformanceSummaryServices : PerformanceDashboardServices
    {
        private InstancePerformanceServices _instancePerformanceServices;
        private TaskPerformanceServices _taskPerformanceDashboardServices;

        public PerformanceSummaryServices(IWebApiContext webApiContext,
            string performanceDashFields,
            string filter,
            int? limit) : base(webApiContext, performanceDashFields, filter, limit)
        {
            // Both inner services get the same constructor arguments as the base, so their field
            // selection and filter match this instance's; they are built once and reused by each
            // GetInternal call.
            _instancePerformanceServices = new InstancePerformanceServices(webApiContext, performanceDashFields, filter, limit);
            _taskPerformanceDashboardServices = new TaskPerformanceServices(webApiContext, performanceDashFields, filter, limit);
        }

        /// <summary>
        /// The useCache argument is not forwarded: both inner Get calls are given false for their
        /// cache flag.
        /// </summary>
        protected override PerformanceDashboardDC GetInternal(int bpid, string taskSortBy, bool useCache = false)
        {
            var instancePerformanceDC = _instancePerformanceServices.Get(bpid, taskSortBy, false);
            // The cast requires the task service's Get to return a TaskPerformanceDC, or an
            // InvalidCastException is thrown.
            var taskPerformanceDC = (TaskPerformanceDC)_taskPerformanceDashboardServices.Get(bpid, taskSortBy, false);

            return ConvertToDC(instancePerformanceDC, taskPerformanceDC);
        }

        private PerformanceDashboardDC ConvertToDC(PerformanceDashboardDC instancePerformanceDC, TaskPerformanceDC taskPerformanceDC)
        {
            var dashboardDC = new PerformanceDashboardDC();

            // A section left unselected keeps the default value of the new contract.
            if (_FieldSelector.IsSelected(() => dashboardDC.InstanceSummary))
            {
                dashboardDC.InstanceSummary = instancePerformanceDC.InstanceSummary;
            }

            if (_FieldSelector.IsSelected(() => dashboardDC.TaskSummary))
            {
                dashboardDC.TaskSummary = taskPerformanceDC.TaskSummary;
            }

            if (_FieldSelector.IsSelected(() => dashboardDC.TrendMetrics))
            {
                // With SummaryType.TaskLevel the task result supplies TrendMetrics; any other
                // summary type falls back to the instance result.
                if (_Filter.SummaryType == SummaryType.TaskLevel)
                {
                    dashboardDC.TrendMetrics = taskPerformanceDC.TrendMetrics;
                }
                else
                {
                    dashboardDC.TrendMetrics = instancePerformanceDC.TrendMetrics;
                }
            }

            return dashboardDC;
        }
    }
}
