/*
 * Chooses which performance dashboard service to build from a type string, and passes the shared
 * web API context, field list, filter and limit unchanged to that service.
 */
using QuaraZo.SharedServices.QueryServices;
using System;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class PerformanceDashboardServicesFactory
    {
        private IWebApiContext _WebApiContext;

        public PerformanceDashboardServicesFactory(IWebApiContext webApiContext)
        {
            _WebApiContext = webApiContext;
        }

        public PerformanceDashboardServices CreateService(string typeStr,
            string performanceDashboardFields,
            string filter,
            int? limit)
        {
            // The parse ignores case, so "task" selects TASK. If the parse fails, the type is left
            // at the enum's zero value. Any value other than TASK or INSTANCE falls to the summary
            // service.
            Enum.TryParse(typeStr, true, out PerformanceDashboardType type);
            switch (type)
            {
                case PerformanceDashboardType.SUMMARY:
                default:
                    return new PerformanceSummaryServices(_WebApiContext, performanceDashboardFields, filter, limit);
                case PerformanceDashboardType.TASK:
                    return new TaskPerformanceServices(_WebApiContext, performanceDashboardFields, filter, limit);
                case PerformanceDashboardType.INSTANCE:
                    return new InstancePerformanceServices(_WebApiContext, performanceDashboardFields, filter, limit);
            }
        }
    }
}
