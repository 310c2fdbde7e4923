/*
 * Reads, validates and saves report e-mail schedulings. A read loads the row through
 * ReportSchedulingRepository and converts it, attaching the scheduling's repository connection
 * profiles as JSON. TrySaveSchedule creates any new connection profiles, saves the scheduling
 * definition with the selected profile's id, and then links the still unlinked profiles to the new
 * scheduling id; if the definition save throws, the unlinked profiles are deleted again.
 * SaveSchedulingReportDefinition needs the routing engine to be running, validates recipients and
 * the export type when e-mail is sent, writes the row, and registers or removes the scheduled
 * trigger by status.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.Json;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using Forms.Persistence.EntityFramework.Repositories;
using FormsDataObjects.SaveToObnevio;
using FormsModel.SharedContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using E_Forms.Infrastructure;
using System.Collections.Generic;
using System.Linq;
namespace E_Forms.WebApi.Version1.QueryServices
{
    ///<Summary>
    /// This class is responsible for the database interaction of Report Email Schedulings,
    /// including conversions of report_email_scheduling.
    /// </Summary>
    public class ScheduledReportServices : QuaraZo.SharedServices.QueryServices.ApiQueryServices
    {
        public ReportEmailSchedulingConfig GetReportEmailSchedulingById(IEntityContext appContext, int schedulingId)
        {
            using (var entityContext = new LFFormsEntities())
            {
                using (var _SchedulingDB = new ReportSchedulingRepository(appContext))
                {
                    var RecordInDB = _SchedulingDB.Find(schedulingId);
                    // A missing id throws REPORT_SCHEDULING_RECORD_NOT_FOUND_FORMS instead of
                    // returning null, so GetSnapshotVisibleTo and ValidateEmailRecipientViewers
                    // can use the result directly.
                    if (RecordInDB == null)
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.REPORT_SCHEDULING_RECORD_NOT_FOUND_FORMS);
                    }
                    return ConvertReportEmailSchedulings(appContext, RecordInDB);
                }
            }
        }

        /// <summary>
        /// Converts report scheduling from datamodel to data contract
        /// </summary>
        public ReportEmailSchedulingConfig ConvertReportEmailSchedulings(IEntityContext appContext, report_email_scheduling scheduling)
        {
            // Status is a plain cast of the stored integer to the enum; the JSON columns are
            // copied as text without being parsed.
            var reportSchedulingConfig = new ReportEmailSchedulingConfig()
            {
                SchedulingId = scheduling.scheduling_id,
                SubViewId = scheduling.subview_id,
                Status = (ReportEmailSchedulingConfig.ReportSchedulingStatus)scheduling.status,
                SchedulingDefinitionJson = scheduling.scheduling_definition_json,
                EmailDefinitionJson = scheduling.email_definition_json,
            };

            // Profiles are looked up by scheduling id with the Scheduling parent type and
            // serialized into the field that SaveRepositoryConnections later reads back as a list
            // of LfProfileDC.
            var repositoryProfilesDC = new LfProfileServices().GetProfile(appContext, scheduling.scheduling_id, LfProfileParentType.Scheduling);
            reportSchedulingConfig.RepositoryConnectionConfigurationsJson = repositoryProfilesDC.SerializeJson();

            reportSchedulingConfig.RepositoryFileConfigurationJson = scheduling.repository_configuration_json;

            return reportSchedulingConfig;
        }

        /// <summary>
        /// Returns the list of authorized viewers of the/a snapshot
        /// </summary>
        /// <param name="appContext"></param>
        /// <param name="schedulingId"></param>
        public List<AuthorizedViewer> GetSnapshotVisibleTo(IEntityContext appContext, int schedulingId)
        {
            var scheduling = GetReportEmailSchedulingById(appContext, schedulingId);
            var schedulingParameters = scheduling.SchedulingDefinitionJson.DeserializeJson<ReportSchedulingParameters>();
            var emailParameters = scheduling.EmailDefinitionJson.DeserializeJson<ReportEmailParameters>();

            var viewers = schedulingParameters.Viewers;

            // Viewers come from the scheduling definition; a viewer whose SID also appears among
            // the e-mail receivers is flagged IsDefault. Example: viewers S-1 and S-2 with
            // receiver S-2 give S-2 IsDefault true and leave S-1 unchanged. Only the returned
            // objects change; nothing is written back.
            foreach (AuthorizedViewer v in viewers)
            {
                if (emailParameters.Receivers.Any(r => r.SID == v.SID))
                {
                    v.IsDefault = true;
                }
            }

            return viewers;
        }

        public void ValidateScheduleByReportType(IEntityContext appContext, int subViewId, ReportEmailParameters reportEmailParameters)
        {
            // True when the subview has at least one chart configuration.
            var subscriptionFileCanBeGenerated = report_subview.GetReportSubView(appContext, subViewId).cf_bp_chart_config.FirstOrDefault() != null;
            // The rules: a CSV export is refused when a chart exists, and a PDF or PNG chart
            // export is refused when none exists.
            if (reportEmailParameters.FileType == ExportFileType.VIEW_CSV && subscriptionFileCanBeGenerated)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.EXPORT_TYPE_CANNOT_BE_CSV_IF_CHART_IS_CONFIGURED);
            }

            if ((reportEmailParameters.FileType == ExportFileType.CHART_PDF || reportEmailParameters.FileType == ExportFileType.CHART_PNG) && !subscriptionFileCanBeGenerated)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NO_CHART_CONFIGURED_FOR_EXPORT_TYPE);
            }
        }

        /// <summary>
        /// Validate "override report recipients" option and validates that a viewer cannot be added to the list of 'to' recipients if they are not an authorized viewer for the selected report.
        /// </summary>
        /// <exception cref="LFFormsException">Throws if an invalid viewer is specified as a recipient.</exception>
        public void ValidateEmailRecipientViewers(IEntityContext appContext, List<AuthorizedViewer> viewers, int schedulingId)
        {
            // Compares against the recipients stored for the existing scheduling, not new ones; an
            // id with no row throws the not-found error first.
            var currentRecipients = GetReportEmailSchedulingById(appContext, schedulingId).EmailDefinitionJson.DeserializeJson<ReportEmailParameters>().Receivers;
            ValidateEmailRecipientViewers(viewers, currentRecipients);
        }

        /// <summary>
        /// Validates that a viewer cannot be added to the list of 'to' recipients if they are not an authorized viewer for the selected report.
        /// </summary>
        /// <exception cref="LFFormsException">Throws if an invalid viewer is specified as a recipient.</exception>
        public void ValidateEmailRecipientViewers(List<AuthorizedViewer> viewers, List<AuthorizedViewer> recipients)
        {
            // A recipient fails only when it has a non-empty SID, is not a participant, and no
            // viewer has the same SID. Example: recipient S-3 with viewers S-1 and S-2 throws; a
            // recipient with an empty SID passes.
            if (recipients.Any(r => !string.IsNullOrEmpty(r.SID) && !r.IsParticipant && !viewers.Any(v => v.SID == r.SID)))
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.INVALID_RECIPIENT_WHEN_OVERRIDING_REPORT_VIEWERS);
            }
        }

        /// <summary>
        /// Profiles are saved first because the definition needs the selected profile's id to build
        /// the repository file configuration.
        /// </summary>
        public void TrySaveSchedule(ILfProfileService lfProfileServices, int viewId, int subViewId, ReportEmailSchedulingConfig schedulingConfig)
        {
            // save each repository connection to repository_connection table
            var repositoryConnectionProfiles = SaveRepositoryConnections(lfProfileServices, schedulingConfig);

            // get repository selected for saving files using save to obnevio by checking if one of the local profiles is selected.
            var repositorySelectedId = repositoryConnectionProfiles.Where(p => p.IsSelected).FirstOrDefault()?.ID;

            // save report scheduling configuration
            int schedulingId;
            try
            {
                // repositorySelectedId is null when no profile is selected, which makes the stored
                // repository file configuration null.
                schedulingId = SaveSchedulingReportDefinition(schedulingConfig, viewId: viewId, subViewId: subViewId, repositoryProfileId: repositorySelectedId);
                schedulingConfig.SchedulingId = schedulingId;
            }
            catch (System.Exception ex)
            {
                // Undoes the profile step before rethrowing, so unlinked profiles do not remain
                // without a scheduling.
                RemoveRepositoryConnections(lfProfileServices, repositoryConnectionProfiles);
                throw ex;
            }

            // associate saved connections to the report scheduling we just created
            AddScheduleIdToProfiles(lfProfileServices, repositoryConnectionProfiles, schedulingId);
        }

        protected void RemoveRepositoryConnections(ILfProfileService lfProfileService, List<LfProfileDC> repositoryConnectionProfiles)
        {
            foreach (var c in repositoryConnectionProfiles)
            {
                // Deletes each profile that has an ID but no SchedulingID, which covers the ones
                // just created; a null ID compares as not greater than 0 and is skipped.
                if (c.SchedulingID == null && c.ID > 0)
                {
                    lfProfileService.DeleteProfile(c.ID.Value);
                }
            }
        }

        protected void AddScheduleIdToProfiles(ILfProfileService lfProfileService, List<LfProfileDC> repositoryProfiles, int schedulingId)
        {
            // Profiles that already belong to a scheduling are left unchanged; only unlinked ones
            // get this id and are updated.
            foreach (var repositoryProfile in repositoryProfiles.Where(r => !r.SchedulingID.HasValue))
            {
                repositoryProfile.SchedulingID = schedulingId;
                lfProfileService.UpdateProfile(repositoryProfile);
            }
        }

        protected List<LfProfileDC> SaveRepositoryConnections(ILfProfileService lfProfileService, ReportEmailSchedulingConfig schedulingConfig)
        {
            var repositories = new List<LfProfileDC>();
            // Empty or whitespace JSON gives an empty list, so callers never get null.
            if (!string.IsNullOrWhiteSpace(schedulingConfig.RepositoryConnectionConfigurationsJson))
            {
                repositories = schedulingConfig.RepositoryConnectionConfigurationsJson.DeserializeJson<List<LfProfileDC>>();
                // Only profiles without an ID are created, and each gets the ID returned by
                // CreateProfile; the returned list holds both existing and new profiles.
                var repositoriesToSave = repositories.Where(r => r.ID == null);
                foreach (var repositoryProfile in repositoriesToSave)
                {
                    repositoryProfile.ID = lfProfileService.CreateProfile(repositoryProfile).ID;
                }
            }
            return repositories;
        }

        protected static STLConf GetSaveToLFConfiguration(string repositoryFileConfigurationJson, int? repositoryProfileId)
        {
            // A file configuration is only built when both the JSON and a profile id exist;
            // otherwise null means no repository save.
            if (string.IsNullOrWhiteSpace(repositoryFileConfigurationJson) || repositoryProfileId == null)
            {
                return null;
            }
            var saveToObnevioConfiguration = repositoryFileConfigurationJson.DeserializeJson<STLConf>();
            saveToObnevioConfiguration.LfProfileId = repositoryProfileId.Value;
            return saveToObnevioConfiguration;
        }

        protected static void CheckRoutingEngineRunning(IRoutingEngineServiceProxy proxy)
        {
            if (!proxy.IsRoutingEngineRunning())
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ROUTING_ENGINE_SERVICE_UNAVAILABLE);
            }
        }

        protected static void UpdateTriggers(IRoutingEngineServiceProxy proxy, ReportEmailSchedulingConfig schedulingConfig,
            ReportSchedulingParameters reportSchedulingParameters, ReportEmailParameters reportEmailParameters, STLConf saveToObnevioConfiguration, int subViewId, int schedulingId)
        {
            // Active schedulings get a trigger registered under the new schedulingId; any other
            // status removes the trigger keyed by the config's SchedulingId.
            if (schedulingConfig.Status == ReportEmailSchedulingConfig.ReportSchedulingStatus.Active)
            {
                proxy.RegisterScheduledEmailTrigger(
                    reportSchedulingParameters,
                    reportEmailParameters,
                    saveToObnevioConfiguration,
                    subViewId,
                    schedulingId);
            }
            else
            {
                proxy.DeleteScheduledEmailTrigger(schedulingConfig.SchedulingId);
            }
        }

        /// <summary>
        /// Save or Update Report Scheduling
        /// </summary>
        /// <param name="schedulingConfig">Scheduling configuration to save.</param>
        /// <param name="viewers">Viewers to override report viewers.</param>
        /// <exception cref="LFFormsException"></exception>
        /// <returns> Scheduling ID of the saved row.</returns>
        public virtual int SaveSchedulingReportDefinition(ReportEmailSchedulingConfig schedulingConfig, int viewId, int subViewId, List<AuthorizedViewer> viewers = null, int? repositoryProfileId = null)
        {
            IRoutingEngineServiceProxy RoutingEngineServiceProxy = new FormsModel.SharedContracts.RoutingEngineServiceProxy();
            // The viewers override is merged into the parameters before validation, so the
            // recipient checks below see the updated viewer list.
            var schedulingParameters = schedulingConfig.SchedulingDefinitionJson.DeserializeJson<ReportSchedulingParameters>().UpdateViewers(viewers);
            var emailParameters = schedulingConfig.EmailDefinitionJson.DeserializeJson<ReportEmailParameters>();
            var stlConf = GetSaveToLFConfiguration(schedulingConfig.RepositoryFileConfigurationJson, repositoryProfileId);
            var schedulingId = 0;

            try
            {
                CheckRoutingEngineRunning(RoutingEngineServiceProxy);
                if (emailParameters.SendEmail)
                {
                    // With an override, the stored recipients of this scheduling are checked
                    // against the new viewers; without one, the submitted receivers are checked.
                    if (viewers != null)
                        ValidateEmailRecipientViewers(FormsAppContext.Current, schedulingParameters.Viewers, schedulingConfig.SchedulingId);
                    else
                        ValidateEmailRecipientViewers(schedulingParameters.Viewers, emailParameters.Receivers);

                    // The export type is only validated when the Preview report option is chosen.
                    if (emailParameters.ReportOption.Any(o => o.Equals(ReportEmailParameters.ReportOptions.Preview)))
                        ValidateScheduleByReportType(FormsAppContext.Current, subViewId, emailParameters);
                }
                // Re-serializing stores the merged viewers; without a file configuration the
                // repository column is set to null.
                schedulingConfig.SchedulingDefinitionJson = schedulingParameters.SerializeJson();
                schedulingConfig.RepositoryFileConfigurationJson = stlConf == null ? null : stlConf.SerializeJson();
                // A non-zero SchedulingId updates the existing row; zero creates a new one.
                if (schedulingConfig.SchedulingId != 0) schedulingId = schedulingConfig.UpdateDataInDb(FormsAppContext.Current, viewId);
                else schedulingId = schedulingConfig.CreateDataInDb(FormsAppContext.Current, viewId);
                UpdateTriggers(RoutingEngineServiceProxy, schedulingConfig, schedulingParameters, emailParameters, stlConf, subViewId, schedulingId);
                return schedulingId;
            }
            catch (System.Exception ex)
            {
                // Once the row has an id and the engine is reachable, the trigger for that id is
                // deleted before the error is wrapped and rethrown.
                if (RoutingEngineServiceProxy.IsRoutingEngineRunning() && schedulingId != 0)
                {
                    RoutingEngineServiceProxy.DeleteScheduledEmailTrigger(schedulingId);
                }
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(ex);
            }
        }
    }
}
