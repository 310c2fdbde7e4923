using System.Collections.Generic;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.Json;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// A report schedule (report_email_scheduling) as the schedule editor sends and reads it: the subview it runs, whether
    /// it is active, and its definitions as JSON (when it runs and who sees it: <see cref="ReportSchedulingParameters"/>;
    /// what it e-mails: <see cref="ReportEmailParameters"/>; the repository connections and file settings it stores with).
    /// </summary>
    public class ReportEmailSchedulingConfig
    {
        public enum ReportSchedulingStatus
        {
            Inactive = 0,
            Active = 1
        }

        public int SchedulingId { get; set; }

        public int SubViewId { get; set; }

        public ReportSchedulingStatus Status { get; set; }

        public string SchedulingDefinitionJson { get; set; }

        public string EmailDefinitionJson { get; set; }

        public string RepositoryConnectionConfigurationsJson { get; set; }

        public string RepositoryFileConfigurationJson { get; set; }

        /// <summary>Saves this schedule as a new one of the report <paramref name="viewId"/>, made by the signed-in user; returns its id.</summary>
        public int CreateDataInDb(IEntityContext appContext, int viewId)
        {
            var sid = QuaraZo.CommonUtils.LfFormsRoles.Current.GetObnevioIdentity()?.SID;
            var scheduling = new report_email_scheduling { creator_snapshot = cf_users.GetUserBySID(appContext, sid)?.GetLatestSnapshot() };
            WriteDataToDb(appContext, scheduling, viewId);
            appContext.GetPersistenceContext().report_email_scheduling.Add(scheduling);
            appContext.Commit();
            return scheduling.scheduling_id;
        }

        /// <summary>Saves this schedule over the one of its id; returns its id.</summary>
        public int UpdateDataInDb(IEntityContext appContext, int viewId)
        {
            var scheduling = appContext.GetPersistenceContext().report_email_scheduling.FirstOrDefault(s => s.scheduling_id == SchedulingId);
            if (scheduling == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.REPORT_SCHEDULING_RECORD_NOT_FOUND_FORMS);
            }
            WriteDataToDb(appContext, scheduling, viewId);
            appContext.Commit();
            return scheduling.scheduling_id;
        }

        /// <summary>Deletes the schedules, with the users' favorites of them (saved with the context's next commit).</summary>
        public void DeleteReportEmailSchedulings(IEntityContext appContext, List<int> schedulingIds)
        {
            new ReportSchedulingRepository(appContext).DeleteSchedulings(schedulingIds);
        }

        /// <summary>Has the schedules of the report part <paramref name="oldSubViewId"/> run the part that replaced it (saved with the next commit).</summary>
        public void UpdateSubViewId(IEntityContext appContext, int oldSubViewId, int newSubViewId)
        {
            foreach (var scheduling in appContext.GetPersistenceContext().report_email_scheduling.Where(s => s.subview_id == oldSubViewId).ToList())
            {
                scheduling.subview_id = newSubViewId;
            }
        }

        // The schedule runs a subview of the report: the one given, or the report's first.
        private void WriteDataToDb(IEntityContext appContext, report_email_scheduling scheduling, int viewId)
        {
            var subView = appContext.GetPersistenceContext().report_subview.Where(s => s.view_id == viewId && (SubViewId == 0 || s.subview_id == SubViewId))
                .OrderBy(s => s.subview_id).FirstOrDefault();
            if (subView == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.TASK_REPORT_ERROR_NO_SUBVIEWID);
            }
            scheduling.subview_id = subView.subview_id;
            scheduling.status = (int)Status;
            scheduling.scheduling_name = SchedulingDefinitionJson.DeserializeJson<ReportSchedulingParameters>()?.SchedulingName;
            scheduling.scheduling_definition_json = SchedulingDefinitionJson;
            scheduling.email_definition_json = EmailDefinitionJson;
            scheduling.repository_configuration_json = RepositoryFileConfigurationJson;
            SubViewId = subView.subview_id;
        }
    }
}
