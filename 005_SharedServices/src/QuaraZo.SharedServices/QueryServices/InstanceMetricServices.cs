using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.EntityViewModel;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Base of the report services (instance monitor, custom reports): the report read, its filter, the columns it can
    /// show and the checks that the user may see it.
    /// </summary>
    public abstract class InstanceMetricServices : ApiQueryServices
    {
        protected ViewProfile _ViewProfile;
        protected BPInstancesFilter _Filter;
        protected InstanceMetricQueryParameters _InstanceMetricQueryParameters;
        protected AuthorizationServices _AuthorizationServices;
        protected InstanceQueryObject _InstanceQueryObject = new InstanceQueryObject();
        protected ObnevioIdentity _CurrentUser;

        protected IFieldsSelector _FieldSelector
        {
            get { return _InstanceMetricQueryParameters; }
        }

        /// <summary>The regular columns: how each reads its value out of an instance row.</summary>
        protected readonly Dictionary<ReportRegularColumnName, Column> _columnDict = new Dictionary<ReportRegularColumnName, Column>
        {
            { ReportRegularColumnName.INSTANCEID, new Column("INSTANCEID", r => r.bp_instance_id) },
            { ReportRegularColumnName.INSTANCENAME, new Column("INSTANCENAME", r => r.title) },
            { ReportRegularColumnName.PROCESSNAME, new Column("PROCESSNAME", r => r.process_name) },
            { ReportRegularColumnName.INITIATOR, new Column("INITIATOR", r => r.initiator, userStubPath: u => u?.DisplayName) },
            { ReportRegularColumnName.EMAIL, new Column("EMAIL", r => r.initiator, userStubPath: u => u?.Email) },
            { ReportRegularColumnName.STARTDATE, new Column("STARTDATE", r => r.start_date) },
            { ReportRegularColumnName.ENDDATE, new Column("ENDDATE", r => r.end_date) },
            { ReportRegularColumnName.LASTUPDATED, new Column("LASTUPDATED", r => r.last_updated) },
            { ReportRegularColumnName.RUNNINGSTATUS, new Column("RUNNINGSTATUS", r => r.main_status) },
            { ReportRegularColumnName.DURATION, new Column("DURATION", r => r.cycle_time) },
            { ReportRegularColumnName.CURRENTSTEPNAME, new Column("CURRENTSTEPNAME", r => r.work_instances, w => w.step_name) },
            { ReportRegularColumnName.CURRENTMILESTONENAME, new Column("CURRENTMILESTONENAME", r => r.work_instances, w => w.milestone_name) },
            { ReportRegularColumnName.APPROVERLIST, new Column("APPROVERLIST", r => r.work_instances, w => w.approver_list) }
        };

        /// <param name="instanceMetricFields">The fields of the data contracts to fill ("all" for every one).</param>
        /// <param name="reportingMode">"default" for the page, "static" for a file such as an Excel export.</param>
        protected InstanceMetricServices(IWebApiContext webApiContext, string instanceMetricFields, string reportingMode)
            : base(webApiContext)
        {
            _CurrentUser = LfFormsRoles.Current.GetObnevioIdentity();
            Initialize(instanceMetricFields, reportingMode);
        }

        protected InstanceMetricServices(IEntityContext appContext, ObnevioIdentity currentUser, string instanceMetricFields, string reportingMode)
            : base(appContext, currentUser)
        {
            _CurrentUser = currentUser;
            Initialize(instanceMetricFields, reportingMode);
        }

        private void Initialize(string instanceMetricFields, string reportingMode)
        {
            _InstanceMetricQueryParameters = new InstanceMetricQueryParameters(instanceMetricFields, reportingMode);
            _AuthorizationServices = new AuthorizationServices(_WebApiContext);
        }

        /// <summary>
        /// The filter of the list: the drill-down the page asks for in <paramref name="filter"/> (JSON: retrievalMode ALL,
        /// STEP with stepId or MILESTONE with milestoneId; startDateFrom/startDateTo in <paramref name="timeZone"/>) and the
        /// words searched for in the instances' names, processes and initiators. Every part is evaluated by the database.
        /// </summary>
        protected BPInstancesFilter GetFilterCriteria(ViewProfile viewProfile, string timeZone, string filter, List<ColumnParameter> shownColumns,
            string search, bool includeWeekends, int subViewId)
        {
            var result = new BPInstancesFilter { IncludeWeekends = includeWeekends, RetrievalMode = InstanceRetrievalMode.ALL };
            Expression<Func<cf_bp_main_instances, bool>> criteria = i => true;
            var detail = string.IsNullOrWhiteSpace(filter) ? new JObject() : JObject.Parse(filter);

            var mode = (string)detail["retrievalMode"];
            if (mode != null)
            {
                result.RetrievalMode = (InstanceRetrievalMode)Enum.Parse(typeof(InstanceRetrievalMode), mode, true);
            }
            if (result.RetrievalMode == InstanceRetrievalMode.STEP && detail["stepId"] != null)
            {
                int stepId = (int)detail["stepId"];
                result.FilterOnStep = true;
                result.StepId = stepId;
                criteria = criteria.And(i => i.cf_bp_worker_instances.Any(w => w.current_step_id == stepId));
            }
            else if (result.RetrievalMode == InstanceRetrievalMode.MILESTONE && detail["milestoneId"] != null)
            {
                int milestoneId = (int)detail["milestoneId"];
                result.FilterOnMilestone = true;
                result.MilestoneId = milestoneId;
                criteria = criteria.And(i => i.cf_bp_worker_instances.Any(w => w.cf_bp_steps.cf_bp_milestones.milestone_id == milestoneId));
            }

            var startFrom = ToUtc((DateTime?)detail["startDateFrom"], timeZone);
            var startTo = ToUtc((DateTime?)detail["startDateTo"], timeZone);
            if (startFrom.HasValue && startTo.HasValue && startFrom > startTo)
            {
                result.FilterConflict = true;
            }
            if (startFrom.HasValue)
            {
                criteria = criteria.And(i => i.start_date >= startFrom);
            }
            if (startTo.HasValue)
            {
                criteria = criteria.And(i => i.start_date <= startTo);
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                string words = search.Trim();
                criteria = criteria.And(i => i.title.Contains(words) || i.bp_name.Contains(words)
                    || i.cf_user_snapshot.displayname.Contains(words) || i.cf_user_snapshot.email.Contains(words));
            }

            result.postProcessingExpression = criteria;
            result.requiresPostProcessing = false;
            return result;
        }

        private static DateTime? ToUtc(DateTime? date, string timeZone)
        {
            return date.HasValue && !string.IsNullOrEmpty(timeZone)
                ? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(date.Value, DateTimeKind.Unspecified), timeZone, "UTC")
                : date;
        }

        /// <summary>
        /// Stops the request unless the user may see the list: for the monitor of processes (no saved report), the right to
        /// monitor the instances of each (administer them when <paramref name="requireAdmin"/>); for a saved report, the
        /// right to view it.
        /// </summary>
        protected void GetAuthorizationInfo(List<ViewBusinessProcess> bpList, int viewId, bool requireAdmin)
        {
            var role = requireAdmin ? FormsBusinessProcessRole.VIEW_PROCESS_ADMIN_ROLE : FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE;
            if (viewId > 0 && !requireAdmin)
            {
                _AuthorizationServices.CheckAuthorization(_AuthorizationServices.GetReportAuthorization(viewId), AccessType.ViewAccess);
                return;
            }
            if (bpList == null || !bpList.Any() || bpList.Any(bp => !LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, role, bp.Id)))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
            }
        }

        /// <summary>Whether one of the report's business processes is deleted.</summary>
        protected bool CheckForDeletedBps(IEnumerable<cf_business_processes> reportBps)
        {
            return reportBps.Any(bp => bp.is_deleted == 1);
        }
    }
}
