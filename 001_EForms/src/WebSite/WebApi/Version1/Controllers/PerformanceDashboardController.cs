/*
 * Serves the performance dashboard of a business process over Web API: it returns dashboard data,
 * saves and loads each user's dashboard filter setting, and renders a downloadable snapshot. The
 * save path validates the JSON, checks authorization, parses it into a PerformanceDashboardFilter,
 * serializes it and stores it under the user and dashboard before committing. The load path reads
 * the stored strings back, parses them, adds the first instance start date and may reset them to a
 * default filter. The load and download paths audit a denied access before rethrowing, and audit
 * again on success. Every action works through the inherited _WebApiContext.
 */
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class PerformanceDashboardController : MainController
    {

        #region DefaultWebApi Funcs

        [ActionName("DefaultWebApiAction")]
        public PerformanceDashboardDC Get(int bpid, string retrievalMode = "summary", string performanceDashboardFields = "all", string filter = "{}", int? limit = 5, string taskSortBy = "overdue")
        {
            // The factory picks and configures a services object from the retrieval mode, field
            // list, filter JSON and limit; only the business process id and task sort order reach
            // its Get call.
            PerformanceDashboardServicesFactory dashboardServicesFactory = new PerformanceDashboardServicesFactory(_WebApiContext);
            PerformanceDashboardServices dashboardServices = dashboardServicesFactory.CreateService(retrievalMode, performanceDashboardFields, filter, limit);
            PerformanceDashboardDC dashboardReportsDC = dashboardServices.Get(bpid, taskSortBy, false);
            return dashboardReportsDC;
        }

        #endregion

        [ActionName("SetDashboardSetting")]
        [HttpPost]
        public void SetDashboardSetting(int bpId, [FromBody] string setting)
        {
            
                // Validation runs before any authorization or storage work, so a setting that is
                // unreadable as a DateFilter or asks for a period comparison fails fast with
                // X_FilterInvalid.
                if (!IsSettingValid(setting))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.X_FilterInvalid);
                }
                
                var authorizationService = new AuthorizationServices(_WebApiContext);
                var authorizationDC = authorizationService.GetDashboardAuthorization(DashboardType.PerformanceDashboard, bpId);
                // CheckAuthorization can throw an LFFormsException, as the catch in
                // GetDashboardSetting shows, which stops the save before anything is parsed or
                // stored.
                authorizationService.CheckAuthorization(authorizationDC, AccessType.SetUserDashboardSetting);
                string timeZone = _WebApiContext.CurrentLogonUserStub.GetTimeZone().Id;

                // The parser takes a list of settings, so the single incoming setting is wrapped;
                // the user's time zone and "UTC" are passed here in the opposite order from the
                // load path.
                List<string> settingsList = new List<string>() { setting };
                PerformanceDashboardFilter settingFilter = PerformanceDashboardQueryParameters.ParsePerformanceDashboardFilter(settingsList,
                    timeZone, "UTC");

            //Flatten
            if (!authorizationDC.PerfDashboardAccess)
            {
                // A user without PerfDashboardAccess can never store a Flattened status; it is
                // saved as Completed instead.
                if (settingFilter.ItemStatus == MetricStatus.Flattened)
                    settingFilter.ItemStatus = MetricStatus.Completed;
            }

            // Ignoring nulls keeps unset filter properties out of the stored JSON.
            string settingSerialized = JsonConvert.SerializeObject(settingFilter, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
           
                var userId = _WebApiContext.CurrentLogonUserStub.UserId;
                var dashboard = _WebApiContext.DashboardRepository.GetDashboardByBpid(bpId, DashboardType.PerformanceDashboard);
                // Nothing is persisted until the Commit(0) call that follows this repository
                // write.
                _WebApiContext.UserRepository.SetDashboardSetting(userId, dashboard.id, settingSerialized);
                ((IUnitOfWork)_WebApiContext.AppContext).Commit(0);
        }

       

        public bool IsSettingValid(string setting)
        {
            try
            {
                // The error handler leaves Handled false, so any deserialization error keeps
                // propagating into the catch below and the setting is reported invalid.
                var filterObj = JsonConvert.DeserializeObject<DateFilter>(setting, new JsonSerializerSettings
                {
                    Error = (sender, args) =>
                    {
                        string message = args.ErrorContext.Error.Message;
                        args.ErrorContext.Handled = false;
                    }
                });
                // Example: a missing DateRangeStr gives true, a range string that parses to
                // PeriodComparison gives false, and any other range gives true.
                if (filterObj.DateRangeStr != null && filterObj.ParseDateProperty(filterObj.DateRangeStr) == DateRangeType.PeriodComparison)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception counts as invalid, including a null setting or JSON "null", where
                // filterObj is null and reading DateRangeStr throws.
                return false;
            }
        }

        [ActionName("GetDashboardSetting")]
        [HttpGet]
        public PerformanceDashboardFilter GetDashboardSetting(int bpId)
        {
            
                var bpDC = cf_business_processes.GetBusinessProcessByBpId(_WebApiContext.AppContext, bpId);
                // A deleted business process blocks reading its setting, even though the error
                // code speaks of changing it.
                if (bpDC.IsDeleted)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.X_CannotChangeBpDashboardSettingBecauseBpIsDeleted);
                }

                var authorizationService = new AuthorizationServices(_WebApiContext);
                var dashboard = _WebApiContext.DashboardRepository.GetDashboardByBpid(bpId, DashboardType.PerformanceDashboard);
                var authorization = authorizationService.GetDashboardAuthorization(DashboardType.PerformanceDashboard, bpId);
                try
                {
                    // Reading a setting is checked against the same SetUserDashboardSetting access
                    // type that the save path uses.
                    authorizationService.CheckAuthorization(authorization, AccessType.SetUserDashboardSetting);
                }
                catch (LFFormsException e)
                {
                    // Only an access-denied failure is audited before being rethrown; every other
                    // LFFormsException is rethrown without an audit entry.
                    if (e.GetErrorCode() == FormsErrorCode.N_AccessDashboardDenied)
                    {
                        AuditInsightsReportView(bpId, FormsErrorCode.N_AccessDashboardDenied);

                    }
                    throw;
                }

                int userId = _WebApiContext.CurrentLogonUserStub.UserId;
                List<string> settings = _WebApiContext.UserRepository.GetDashboardSetting(userId, dashboard.id);
                string timeZone = _WebApiContext.CurrentLogonUserStub.GetTimeZone().Id;
                // "UTC" and the user's time zone are passed in the reverse order from
                // SetDashboardSetting.
                PerformanceDashboardFilter filter = PerformanceDashboardQueryParameters.ParsePerformanceDashboardFilter(settings,
                    "UTC", timeZone);

                var mainInstance = _WebApiContext.MainInstanceRepository.GetFirstMainInstance(bpId);

           
                // When the process has no main instance, FirstInstanceStart is left null.
                filter.FirstInstanceStart = mainInstance?.start_date;


                if (filter.ItemStatus == MetricStatus.Flattened)
                {
                    if (!authorization.PerfDashboardAccess)
                    {
                        // A stored Flattened status that the user may no longer view is replaced
                        // by the default filter, which also drops the FirstInstanceStart set
                        // above.
                        filter = new PerformanceDashboardFilter
                        {
                            distributionType = DistributionType.CompletionTimeGraph,
                            likelyOverdueType = LikelyOverdueType.RiskGraph,
                            newTabId = CombinedDashboardType.AgingReport
                        };
                    }
                }

                if (filter.ItemStatus == MetricStatus.Completed)
                {
                    // A Completed filter carrying either end-date bound is likewise reset to the
                    // default completion-time, risk-graph, aging-report filter.
                    if (filter.EndDateFrom != null || filter.EndDateTo != null)
                    {
                        filter = new PerformanceDashboardFilter
                        {
                            distributionType = DistributionType.CompletionTimeGraph,
                            likelyOverdueType = LikelyOverdueType.RiskGraph,
                            newTabId = CombinedDashboardType.AgingReport
                        };
                    }
                }

                // The success audit is written only after every check above has passed.
                AuditInsightsReportView(bpId);

                return filter;
        }


        [ActionName("DownloadDashboard")]
        [HttpPost]
        public async Task<object> DownloadDashboard([FromBody] dynamic data)
        {
            
            var authorizationService = new AuthorizationServices(_WebApiContext);
            // The body is dynamic, so bpId, format, html, width and height are read at run time,
            // and a missing or mistyped field throws there.
            var authorizationDC = authorizationService.GetDashboardAuthorization(DashboardType.PerformanceDashboard, (int)data.bpId);
            try
            {
                authorizationService.CheckAuthorization(authorizationDC, AccessType.SetUserDashboardSetting);
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.N_AccessDashboardDenied)
                {
                    AuditProcessOverviewReportDownload((int)data.bpId, FormsErrorCode.N_AccessDashboardDenied);
                }
                throw;
            }

            // Enum.Parse throws an ArgumentException when the format text names no member of
            // DashboardScreenshot.Format.
            DashboardScreenshot.Format enumString = (DashboardScreenshot.Format)Enum.Parse(typeof(DashboardScreenshot.Format), data.format.ToString());

            // The response holds only the file name returned once the snapshot has been generated
            // asynchronously.
            var result = new
            {
                fileName = await new DashboardScreenshot(
                    data.html.ToString(),
                    (int)data.bpId,
                    enumString,
                    (int)data.width,
                    (int)data.height
                ).GenerateDashboardSnapShotASync()
            };

            // The success audit follows file generation, so a failed snapshot leaves no success
            // entry.
            AuditProcessOverviewReportDownload((int)data.bpId);

            return result;
        }


        private void AuditInsightsReportView(int bpId, FormsErrorCode? errorCode = null)
        {
            // Returning early while auditing is disabled also skips the business process lookup.
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            var reportType = global::Forms.Auditing.Model.AuditReportType.BpOverview;

            // Unlike the download audit, there is no null check here before bp.name is read.
            var bp = _WebApiContext.BusinessProcessRepository.Find(bpId);

            // errorCode is null on the success path and holds the denial code on the failure path.
            FormsAuditEventFactory.InsightsReportView(
                    HttpContext.Current.Request.UserAgent, 
                    HttpContext.Current.User.Identity, 
                    bpId, 
                    bp.name,
                    reportType)
                .RecordSuccessOrFailure(errorCode);
            }

        private void AuditProcessOverviewReportDownload(int bpId, FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            var bp = _WebApiContext.BusinessProcessRepository.Find(bpId);
            // A business process that cannot be found skips the audit without any error.
            if (bp == null)
            {
                return;
            }

            FormsAuditEventFactory.ProcessOverviewReportDownload(
                    HttpContext.Current.Request.UserAgent,
                    HttpContext.Current.User.Identity,
                    bpId,
                    bp.name)
                .RecordSuccessOrFailure(errorCode);
        }
    }


}
