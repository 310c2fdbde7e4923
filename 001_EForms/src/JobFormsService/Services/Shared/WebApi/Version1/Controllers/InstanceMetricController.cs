using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Forms.Auditing.Event;
using Obnevio.AuditTrail.Models.V1.Forms;
using Action = System.Action;
using QuaraZo.Api.DataContract;
using CustomReportDrilldownView = Obnevio.AuditTrail.Models.V1.Forms.CustomReportDrilldownView;
using CustomReportView = Obnevio.AuditTrail.Models.V1.Forms.CustomReportView;
using Forms.Auditing.Model;
using Forms.Auditing.Service;

namespace E_Forms.WebApi.Version1.Controllers
{
	/// <summary>
	/// Controller for the "metric/drilldown/list" endpoint.
	/// A metric is a tuple of "Key" and "Value", where the Value is also known as the "Label"
	/// And filters are "Zero or more tuples of KeyValues". Hence the name drilldown.
	/// This controller class handles the HTTP GET and HTTP POST requests for "metric/drilldown/list" endpoint.
	/// Forms Designer call this on Monitor page, Reports or Summaries page.
	/// Because the original API, "metric/drilldown/reportOrSummary", is designed to produce a single number,
	/// so a new endpoint was designed to get a list of InstanceMetric as a result.
	/// </summary>
	public class InstanceMetricController : MainController
	{
		/// <summary>
		/// Handles request to the "metric/drilldown/list" endpoint.
		/// </summary>
		/// <param name="bpid">The business process ID.</param>
		/// <param name="data">The InstanceMetricOption_DCPost that contains the user options.</param>
		/// <param name="viewID">MetricViewID.</param>
		/// <param name="subViewId">The summary ID, or subViewId.</param>
		/// <param name="columns">The columns.</param>
		/// <param name="sorts">The sorts.</param>
		/// <param name="page">The pagination.</param>
		/// <param name="pageSize">The page size, should greater than 0 pagination should be tuned on.</param>
		/// <param name="includeWeekends">Whether to include weekends.</param>
		/// <param name="search">The keyword search string.</param>
		/// <param name="tz">The HTML client side timezone offset.</param>
		/// <returns></returns>
		[ActionName("DefaultWebApiAction")]
		[HttpPost]
		public InstanceMetricDCListResponse Post(int? bpid, [FromBody]dynamic data, int viewID = -1, int subViewId = 0, string columns = null, string sorts = null, int page = 1, int pageSize = 20, bool includeWeekends = true, string search = "", string tz = null, string pageType = null)
		{
			// Empty or whitespace columns or sorts leave empty lists. Malformed JSON throws before
			// the try block, so no audit is written.
			List<ColumnParameter> columnParameterList = new List<ColumnParameter>();
			if (!string.IsNullOrWhiteSpace(columns))
			{
				columnParameterList = JsonConvert.DeserializeObject<List<ColumnParameter>>(columns);
			}
			List<SortParameter> sr = new List<SortParameter>();
			if (!string.IsNullOrWhiteSpace(sorts))
			{
				sr = JsonConvert.DeserializeObject<List<SortParameter>>(sorts);
			}
			// Read through dynamic binding before the try block, so a request without a body
			// throws here and writes no audit.
			string detail = data.filter;
			DrilldownServices services = new DrilldownServices(_WebApiContext, "all");
			InstanceMetricDCListResponse response;
			try
			{
				response = services.Get(bpid, detail, viewID, subViewId, columnParameterList, sr, page, pageSize, includeWeekends, search, tz);
			}
			catch(LFFormsException e)
			{
				if(e.GetErrorCode() == FormsErrorCode.NoMetricFound)
				{
					AuditVariousEventForPostMethod(bpid, subViewId, pageType, viewID, FormsErrorCode.NoMetricFound);
				}

				// Rethrows with the original stack. Only NoMetricFound gets a failure audit, so
				// any other error code leaves this request unaudited.
				throw;
			}

			// Reached only when Get returned, so one request never records both a failure and a
			// success.
			AuditVariousEventForPostMethod(bpid, subViewId, pageType, viewID);
			return response;
		}

		/// <summary>
		/// Handles request to the "metric/drilldown/list/aggregationResult" endpoint.
		/// </summary>
		/// <param name="bpid">The business process ID</param>
		/// <param name="viewId">The custom reports or custom summaries's ID</param>
		/// <param name="subViewId">The drill down Id. Zero if it's summary.</param>
		/// <param name="page">The page</param>
		/// <param name="pageSize">The page size</param>
		/// <param name="tz">The HTML client side timezone offset.</param>
		/// <returns></returns>
		[ActionName("GetAggregationResult")]
		public InstancesAggregationResultDCResponse GetAggregationResults(int? bpid, int viewID = -1, int subViewId = 0, int page = 1, int pageSize = 20, string tz = null)
		{
			AggregationServices services = new AggregationServices(_WebApiContext, "all", "default");
			InstancesAggregationResultDCResponse response;
			try
			{
				response = services.GetAggregationResults(bpid, viewID, subViewId, page, pageSize, tz);
			}
			catch(LFFormsException e)
			{
				// Unlike Post, every LFFormsException code is recorded as a failure here.
				AuditCustomReportViewForAggregationResults(viewID, e.GetErrorCode());
				throw;
			}

			AuditCustomReportViewForAggregationResults(viewID);

			return response;
		}

		/// <summary>
		/// Handles request to the "metric/drilldown/list/av-chartResult" endpoint.
		/// </summary>
		/// <param name="bpid">The business process ID</param>
		/// <param name="viewId">The custom reports or custom summaries's ID</param>
		/// <param name="subViewId">The drill down Id. Zero if it's summary.</param>
		/// <param name="tz">The HTML client side timezone offset.</param>
		/// <returns></returns>
		[ActionName("GetChartResult")]
		public InstancesAggregationResultDCResponse GetChartResults(int? bpid, int viewID, int subViewId = 0, string tz = null, bool chartLoaded = false)
		{
			AggregationServices services = new AggregationServices(_WebApiContext, "all", "default");
			InstancesAggregationResultDCResponse response;
			try
			{
				// Passes -1 for both page and pageSize instead of taking them from the request.
				response = services.GetAggregationResults(bpid, viewID, subViewId, -1, -1, tz);
			}
			catch(LFFormsException e)
			{
				AuditCustomReportViewForChartResults(viewID, e.GetErrorCode());
				throw;
			}

			AuditCustomReportViewForChartResults(viewID);

			return response;
		}

		/// <summary>
		/// Has no logger-enabled check of its own and relies on the caller for it. The view profile
		/// is loaded even when pageType is neither "onSummaries" nor "onReports", in which case
		/// nothing is recorded.
		/// </summary>
		private void AuditCustomReportViewOrDrilldownView(int viewID, string pageType, FormsErrorCode? errorCode = null)
		{
			var viewProfile = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewID);
			if(viewProfile is null) return;
			var bpIdList = viewProfile.cf_business_processes.Select(bp => bp.bp_id).ToList();
			var bpNameList = viewProfile.cf_business_processes.Select(bp => bp.name).ToList();
			if(pageType == "onSummaries")
			{
				CustomReportDrilldownView auditEvent = FormsAuditEventFactory.CustomReportDrilldownView(HttpContext.Current.Request.UserAgent,
					HttpContext.Current.User.Identity, viewProfile.view_id, viewProfile.view_name, bpIdList, bpNameList);
				auditEvent.RecordSuccessOrFailure(errorCode);
			}
			else if(pageType == "onReports")
			{
				CustomReportView auditEvent = FormsAuditEventFactory.CustomReportView(HttpContext.Current.Request.UserAgent,
					HttpContext.Current.User.Identity, viewProfile.view_id, viewProfile.view_name, bpIdList, bpNameList);
				auditEvent.RecordSuccessOrFailure(errorCode);
			}
		}

		private void AuditCustomReportViewForAggregationResults(int viewID, FormsErrorCode? errorCode = null)
		{
			// Checked before the view profile lookup, so a disabled logger costs no database
			// query.
			if(FormsAuditingService.Current.AuditEventLoggerEnabled == false) return;
			var viewProfile = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewID);
			if(viewProfile is not null)
			{
				var bpIdList = viewProfile.cf_business_processes.Select(bp => bp.bp_id).ToList();
				var bpNameList = viewProfile.cf_business_processes.Select(bp => bp.name).ToList();
				CustomReportView auditEvent = FormsAuditEventFactory.CustomReportView(HttpContext.Current.Request.UserAgent,
					HttpContext.Current.User.Identity, viewProfile.view_id, viewProfile.view_name, bpIdList, bpNameList);
				auditEvent.RecordSuccessOrFailure(errorCode);
			}
		}

		private void AuditCustomReportViewForChartResults(int viewID, FormsErrorCode? errorCode = null)
		{
			if(FormsAuditingService.Current.AuditEventLoggerEnabled == false) return;
			ViewProfile viewProfile = new ViewProfile();
			viewProfile.GetDataFromDb(viewID);

			// Chart views are audited only for ObnevioIdentity users; other identities record
			// nothing.
			if(HttpContext.Current.User.Identity is ObnevioIdentity)
			{
				var bpIdList = viewProfile.BpList.Select(bp => bp.Id).ToList();
				var bpNameList = viewProfile.BpList.Select(bp => bp.Name).ToList();
				CustomReportView auditEvent = FormsAuditEventFactory.CustomReportView(HttpContext.Current.Request.UserAgent,
					HttpContext.Current.User.Identity, viewProfile.ViewId, viewProfile.Name, bpIdList, bpNameList);
				auditEvent.RecordSuccessOrFailure(errorCode);
			}
		}

		/// <summary>
		/// bpid takes precedence over subViewId. With a bpid, "onMonitor" audits the instance list
		/// and any other pageType, null included, audits the insights report. An unknown bpid
		/// records nothing. Without a bpid, only a positive subViewId is audited.
		/// </summary>
		private void AuditVariousEventForPostMethod(int? bpid, int subViewId, string pageType, int viewID, FormsErrorCode? errorCode = null)
		{
			if(FormsAuditingService.Current.AuditEventLoggerEnabled == false) return;
			if(bpid.HasValue)
			{
				var businessProcess = _BusinessProcessRepository.Find(bpid);
				if(businessProcess is null) return;
				if(pageType == "onMonitor")
				{
					AuditForInstanceViewList(businessProcess, errorCode);
				}
				else
				{
					AuditInsightsReportInstancesView(businessProcess, errorCode);
				}
			}
			else if(subViewId > 0)
			{
				AuditCustomReportViewOrDrilldownView(viewID, pageType, errorCode);
			}
		}

		private void AuditInsightsReportInstancesView(cf_business_processes bp, FormsErrorCode? errorCode = null)
		{
			InsightsReportInstancesView auditEvent = FormsAuditEventFactory.InsightsReportInstancesView(HttpContext.Current.Request.UserAgent,
						HttpContext.Current.User.Identity, bp.bp_id, bp.name);
			auditEvent.RecordSuccessOrFailure(errorCode);
		}

		private void AuditForInstanceViewList(cf_business_processes bp, FormsErrorCode? errorCode = null)
		{
			InstanceViewList auditEvent = FormsAuditEventFactory.InstanceViewList(HttpContext.Current.Request.UserAgent,
				HttpContext.Current.User.Identity, "Process", bp.bp_id, bp.name, AuditListingAllProcess.SingleProcess);
			auditEvent.RecordSuccessOrFailure(errorCode);
		}
	}
}
