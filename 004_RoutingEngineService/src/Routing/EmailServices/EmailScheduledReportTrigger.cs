/*
 * Keeps one timer-backed EmailScheduledReportService per active schedule in a static pool keyed by
 * random GUIDs. At start-up a separate thread reads every stored timer, rebuilds each active
 * schedule from its JSON definitions and registers it. RegisterScheduledEmailTrigger first removes
 * any pooled entry with the same scheduling id, so registering again replaces that entry instead
 * of adding a second one. RemoveScheduledEmailTrigger disposes the timer, drops the entry and by
 * default deletes the stored timer row, and StopEmailScheduledReportTrigger disposes all timers
 * and empties the pool.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.DataObjects;
using FormsDataObjects.SaveToObnevio;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using FormsModel.SharedContracts;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace QuaraZo.Routing
{
    public class EmailScheduledReportTrigger
    {
        /// <summary>
        /// Keys are new GUIDs rather than scheduling ids, so finding a schedule means scanning the
        /// values.
        /// </summary>
        private static ConcurrentDictionary<string, EmailScheduledReportService> EmailTriggerPool = new ConcurrentDictionary<string, EmailScheduledReportService>();
        public static void StartEmailScheduledReportTrigger()
        {
            Thread emailRoutingThread = new Thread(RespawnAllEmailTrigger);
            emailRoutingThread.Name = "EmailScheduledReportTrigger";
            emailRoutingThread.Start();
            FormsLoggingService.Current.LogInfo("Email scheduled reports trigger thread started successfully.", "Routing engine onStart evt", Array.Empty<object>());
        }

        public static void StopEmailScheduledReportTrigger()
        {
            foreach (var emailScheduledReportService in EmailTriggerPool.Values)
            {
                emailScheduledReportService.Timer?.Dispose();
            }
            EmailTriggerPool.Clear();
            FormsLoggingService.Current.LogInfo("Email scheduled reports trigger thread stopped successfully.", "Routing engine onStop evt", Array.Empty<object>());
        }
        /// <summary>
        /// Registers only schedules whose status is 1, and a blank repository configuration becomes
        /// null. A failure on one timer, such as JSON that fails to parse, is logged and the loop
        /// moves on. The values passed to RegisterScheduledEmailTrigger are read back from the
        /// service built here.
        /// </summary>
        public static void RespawnAllEmailTrigger()
        {
            WCFServiceRegistry.EmailScheduledReportsTrigger= WCFServiceStatus.Running;
            using (LFFormsEntities lFFormsEntities = new LFFormsEntities())
            {
                using (IRoutingHttpContext routingContext = new RoutingEngineAppContext(lFFormsEntities))
                {
                    var allEmailTriggerTimmers = email_report_timer.GetAllTimers(routingContext);
                    foreach (var timer in allEmailTriggerTimmers)
                    {
                        try
                        {
                            var report_email_scheduling = timer.report_email_scheduling;
                            if (report_email_scheduling.status == 1)
                            {
                                STLConf savetolfconfig = String.IsNullOrWhiteSpace(report_email_scheduling.repository_configuration_json) ? null : JsonConvert.DeserializeObject<STLConf>(report_email_scheduling.repository_configuration_json);
                                EmailScheduledReportService emailScheduledReportService = new EmailScheduledReportService(
                                JsonConvert.DeserializeObject<ReportEmailParameters>(report_email_scheduling.email_definition_json), JsonConvert.DeserializeObject<ReportSchedulingParameters>(report_email_scheduling.scheduling_definition_json),
                                savetolfconfig,
                                report_email_scheduling.subview_id,
                                report_email_scheduling.scheduling_id,
                                new WebApiContext(routingContext));
                                RegisterScheduledEmailTrigger(emailScheduledReportService._EmailSchedulingItem, emailScheduledReportService._EmailContentItem, emailScheduledReportService._SaveToObnevioParameters, emailScheduledReportService._SubViewId, emailScheduledReportService._SchedulingId);
                            }
                        }
                        catch(Exception ex)
                        {
                            FormsLoggingService.Current.HandleError(routingContext, ex, Array.Empty<object>());
                        }
                    }
                }
            }
        }
        public static void RegisterScheduledEmailTrigger(ReportSchedulingParameters emailSchedulingItem, ReportEmailParameters emailContentItem, STLConf saveToObnevioConfiguration, int subViewId, int schedulingId)
        {
            using (LFFormsEntities lFFormsEntities = new LFFormsEntities())
            {
                using (IRoutingHttpContext routingContext = new RoutingEngineAppContext(lFFormsEntities))
                {
                    // Passing false replaces the in-memory trigger while keeping the stored timer
                    // row.
                    RemoveScheduledEmailTrigger(schedulingId, false);
                    EmailScheduledReportService emailScheduledReportService = new EmailScheduledReportService(emailContentItem, emailSchedulingItem, saveToObnevioConfiguration, subViewId, schedulingId, new WebApiContext(routingContext));
                    // The trigger is set before the service is added, so the pool holds only
                    // services whose trigger has been set.
                    emailScheduledReportService.SetTrigger();
                    EmailTriggerPool.TryAdd(Guid.NewGuid().ToString(), emailScheduledReportService);
                }
            }
        }

        public static void RemoveScheduledEmailTrigger(int schedulingId, bool deleteTimer = true)
        {
            using (LFFormsEntities lFFormsEntities = new LFFormsEntities())
            {
                using (IRoutingHttpContext routingContext = new RoutingEngineAppContext(lFFormsEntities))
                {
                    // FirstOrDefault returns a default pair whose Value is null when no entry
                    // matches, which the ?. check below handles. Only the first matching entry is
                    // removed.
                    var emailScheduledReportService = EmailTriggerPool.FirstOrDefault(t => t.Value._SchedulingId == schedulingId);
                    if (emailScheduledReportService.Value?.Timer != null)
                    {
                        emailScheduledReportService.Value.Timer.Dispose();
                        EmailScheduledReportService _;
                        EmailTriggerPool.TryRemove(emailScheduledReportService.Key, out _);
                    }
                    // deleteTimer defaults to true, so callers that omit it also delete the stored
                    // timer row for this scheduling id.
                    if (deleteTimer)
                    {
                        email_report_timer.RemoveTimerBySchedulingId(routingContext, schedulingId);
                    }
                }
            }
        }

        /// <summary>
        /// Changes the subview id on every pooled service that holds the old id, without calling
        /// SetTrigger again.
        /// </summary>
        public static void UpdateScheduledEmailTriggerSubViewId(int oldSubViewId, int newSubViewId)
        {
            foreach (string key in EmailTriggerPool.Keys)
            {
                if (EmailTriggerPool[key]._SubViewId == oldSubViewId)
                {
                    EmailTriggerPool[key]._SubViewId = newSubViewId;
                }
            }
        }
    }
}
