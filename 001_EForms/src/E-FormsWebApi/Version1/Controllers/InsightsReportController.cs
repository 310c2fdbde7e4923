/*
 * Returns parsed chart data for an insights report and writes an audit event for each view. The
 * chart type in the route selects a report service from a factory. An unknown type gives NotFound,
 * and a known one runs with the posted query parameters. Successful runs are audited as successes.
 * Only an LFFormsException carrying UnAuthorizedPath is audited as a failure, and other errors are
 * rethrown without any audit.
 */
using SharedServices.QueryServices;
using System.Web.Http;
using SharedDC = QuaraZo.SharedServices.DataContracts;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils;
using Forms.Auditing.Event;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class InsightsReportController : MainController
    {
        [HttpPost]
        [Route("webapi/v{version}/InsightsReport/GetParsedChartData/{chartType}")]
        public SharedDC.Reporting.InsightReportParsedDC GetParsedChartData(string chartType, [FromBody] SharedDC.Reporting.InsightsReportParameters queryParam)
        {
            var reportService = InsightsReportServiceFactory.GetReportService(chartType, _WebApiContext);

            // The factory returns null for a chart type it does not know, and that is reported as
            // NotFound before anything is audited.
            if (reportService == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NotFound);
            }

            SharedDC.Reporting.InsightReportParsedDC result;
            try
            {
                result = reportService.ExecuteReportService(queryParam);
            }
            catch (LFFormsException ex)
            {
                // Only the UnAuthorizedPath error code is audited as a failed view; any other
                // error code is rethrown without an audit event.
                if (ex.GetErrorCode() == FormsErrorCode.UnAuthorizedPath)
                {
                    AduitInsightsReportView(chartType, queryParam.BpId, FormsErrorCode.UnAuthorizedPath);
                }
                // The bare throw rethrows the same exception and keeps its original stack trace.
                throw;
            }

            AduitInsightsReportView(chartType, queryParam.BpId);
            return result;
        }

        private void AduitInsightsReportView(string chartType, int bpId, FormsErrorCode? errorCode = null)
        {
            if (Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                // Chart types compare case-sensitively, and any other string, such as
                // "ScatterPlot", is audited as OverallScorecard.
                var insightsReportType = Forms.Auditing.Model.AuditReportType.OverallScorecard;
                if (chartType == "scatterPlot")
                {
                    insightsReportType = Forms.Auditing.Model.AuditReportType.FormAndProcessScorecard;
                }
                else if (chartType == "heatmap")
                {
                    insightsReportType = Forms.Auditing.Model.AuditReportType.TaskTimeHeatmap;
                }
                else if (chartType == "stackedBar")
                {
                    insightsReportType = Forms.Auditing.Model.AuditReportType.TaskProcessingTime;
                }

                // The process is loaded so that its name can go into the event; nothing is loaded
                // when auditing is disabled.
                var process = _WebApiContext.BusinessProcessRepository.Find(bpId);
                string userAgent = System.Web.HttpContext.Current.Request.UserAgent;
                System.Security.Principal.IIdentity userIdentity = System.Web.HttpContext.Current.User.Identity;
                Obnevio.AuditTrail.Models.V1.Forms.InsightsReportView insightsReportViewEvent =
                    Forms.Auditing.Event.FormsAuditEventFactory.InsightsReportView(userAgent, userIdentity, bpId, process.name, insightsReportType);
                // A null errorCode records the view as a success, and a non-null one records it as
                // a failure with that code.
                insightsReportViewEvent.RecordSuccessOrFailure(errorCode);
            }
        }
    }
}
