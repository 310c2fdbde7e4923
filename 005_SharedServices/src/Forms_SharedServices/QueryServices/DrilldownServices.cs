/*
 * Builds the drill-down instance table for a report over one or more business processes. Get loads
 * the view profile, pads the sorts to two, works out the shown columns and filter criteria, checks
 * authorization, then queries main instances and turns each into a row view before ConvertToDC
 * shapes the response. Sort keys are built through reflection on GetSortExpression, so each key's
 * type can follow the sorted column. GetMainInstanceData either runs a database-side query or
 * loads matches into memory when the filter needs post-processing. Get stores _ViewProfile and
 * _Filter on the instance, and ConvertToDC and its helpers read them, so those helpers only work
 * after Get has set both.
 */
using Forms.Persistence.EntityFramework.Repositories;
using Forms.Persistence.EntityFramework.Repositories.Variables;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.EntityViewModel;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using ReportingMode = QuaraZo.SharedServices.QueryServices.QueryParameters.ReportingMode;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Extends InstanceMetricServices and uses its inherited context, current user, field selector,
    /// column dictionary, authorization service, instance query object and query parameters. Get
    /// writes _ViewProfile and _Filter, which later private helpers read, so one instance holds the
    /// state of its latest Get call.
    /// </summary>
    public class DrilldownServices : InstanceMetricServices
    {
        /// <summary>
        /// ProcessInstanceVariableData compares a dataset member's type id with this value to
        /// decide whether a data row's values are loaded as attachment records instead of a single
        /// string.
        /// </summary>
        private const int AttachmentMemberTypeId = 8;

        /// <summary>
        /// Always passes the reporting mode string "default" to the base class; only the other
        /// constructor lets a caller choose the mode.
        /// </summary>
        public DrilldownServices(IWebApiContext webApiContext,
            string instanceMetricFields) : base(webApiContext, instanceMetricFields, "default")
        {
        }

        /// <summary>
        /// Passes the reporting mode through to the base class. The cell-formatting code later
        /// checks _InstanceMetricQueryParameters.ReportingMode against STATIC.
        /// </summary>
        public DrilldownServices(EntityModels.IEntityContext appContext, ObnevioIdentity currentUser,
            string instanceMetricFields, string reportingMode = "default") : base(appContext, currentUser, instanceMetricFields, reportingMode)
        {
        }

        /// <summary>
        /// From BP monitor.
        /// </summary>
        /// <remarks>
        /// !NEVER! change the logic in the section except if you want to work on both query service and web api service.
        /// Refactor in this section is dangerous and can break things.
        /// </remarks>
        /// <returns>InstanceMetricDCListResponse object</returns>
        public InstanceMetricDCListResponse Get(int? bpid, string filter, int viewID, int subViewId = 0,
           List<ColumnParameter> columns = null, List<SortParameter> sorts = null,
           int page = 1, int pageSize = 20, bool includeWeekends = true, string search = "", string tz = null, bool isDownload = false, bool noAuthCheck = false)
        {
            // Falls back to the current logon user's time zone id. The id later goes to
            // TimeZoneInfo.ConvertTimeBySystemTimeZoneId, so it must be a system time zone id or
            // date conversion will throw.
            tz = tz ?? _WebApiContext.CurrentLogonUserStub.GetTimeZone().Id;
            // A fresh profile per call, kept in a field because GetShownColumns, ConvertToDC,
            // GetMainInstanceData and the display-name lookups read it later.
            _ViewProfile = new ViewProfile();
            _ViewProfile.GetDataFromDbIncludeDefault(_WebApiContext.AppContext, _CurrentUser?.SID, bpid, viewID, subViewId, isDownload);

            // Add default sorts if not specified.
            sorts = sorts ?? new List<SortParameter>();
            // The query always takes exactly a primary and a secondary key (sorts.First() and
            // ElementAt(1)), so missing keys are padded with start-date sorts. A null list becomes
            // two start-date sorts, and a single user sort gets start date as its tiebreaker.
            // Sorts past the second are never read.
            while (sorts.Count < 2)
            {
                sorts.Add(new SortParameter
                {
                    RegularColumnId = ReportRegularColumnName.STARTDATE
                });
            }

            foreach (var sort in sorts)
            {
                // A sort on a variable grouping needs the grouping's attribute ids, which are read
                // from the attributes_grouping_map table.
                if (sort.AttributesGroupingId.HasValue)
                {
                    var attributesList = EntityModelHelper.GetEntityContext(_WebApiContext.AppContext).attributes_grouping_map
                        .Where(a => a.attributes_grouping_key_guid == sort.AttributesGroupingId)
                        .Select(a => a.attribute_id)
                        .ToList();
                    // A list the caller supplies is kept. Only a null list is replaced, by a copy
                    // of the mapped ids.
                    sort.AttributesList = sort.AttributesList ?? new List<int>(attributesList);
                    // An empty supplied list is filled with the mapped ids, so an empty list and a
                    // null list end up the same.
                    if (!sort.AttributesList.Any())
                    {
                        sort.AttributesList.AddRange(attributesList);
                    }
                }
            }

            // Column order decides both the header order and the cell order of every row.
            var shownColumns = GetShownColumns(_ViewProfile, columns, subViewId);

            // GetSortingMode returns a QuerySortParameter closed over the key's runtime type.
            // dynamic lets SortKey reach the generic GetBPInstanceDataByID, so TSort and TThenSort
            // are inferred at runtime from the actual expression types.
            dynamic sort1InfoType = GetSortingMode(sorts.First(), includeWeekends);
            dynamic sort2InfoType = GetSortingMode(sorts.ElementAt(1), includeWeekends);

            // Grouping keys of the variable columns. They decide which dataset attributes are
            // loaded and which variable data each row keeps.
            var shownAttributesGroupingKeys = shownColumns
                .Where(c => c.AttributesGroupingId != null)
                .Select(c => c.AttributesGroupingId.Value)
                .ToList();
            // Kept in a field because GetPageTitle later reads the retrieval mode and the step and
            // milestone ids from it.
            _Filter = GetFilterCriteria(_ViewProfile, tz, filter, shownColumns, search, includeWeekends, subViewId);
            // Include paths are only produced when search text is given. With no search the list
            // is empty.
            var eagerLoadingStrings = GetEagerLoadingStrings(shownColumns, search);

            // Skipped when the caller sets noAuthCheck. Otherwise the check covers the profile's
            // process list for this view.
            if (!noAuthCheck)
            {
                GetAuthorizationInfo(_ViewProfile.BpList, viewID, false);
            }

            // When CheckForDeletedBps reports a hit, the response carries only the report name and
            // report access type, with no columns, rows or count.
            if (_ViewProfile.ReportBps != null && CheckForDeletedBps(_ViewProfile.ReportBps))
            {
                InstanceMetricDCListResponse dcResponse = new InstanceMetricDCListResponse();
                cf_view_profile_by_bp viewProfile = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewID);
                dcResponse.ReportName = viewProfile?.view_name;
                // The report authorization is only looked up when the view profile exists.
                // Otherwise the AccessType default is returned.
                dcResponse.ReportAccessType = viewProfile != null ? _AuthorizationServices.GetReportAuthorization(viewID).AccessType : default(AccessType);
                return dcResponse;
            }

            int totalItems = 0;
            Dictionary<Guid, List<EntityModels.BPInstanceAttrItem>> dict;
            // page is 1-based and feeds Skip/Take directly. totalItems receives the count before
            // paging, and dict receives the attribute items per shown grouping, or null when no
            // variable column is shown.
            var list = GetBPInstanceDataByID(bpid, _ViewProfile.IncludeArchivedInst, sort1InfoType.SortKey,
                   sorts.First().Direction,
                   sort2InfoType.SortKey,
                   sorts.ElementAt(1).Direction,
                   true,
                   shownAttributesGroupingKeys,
                   _Filter,
                   page,
                   pageSize,
                   out totalItems,
                   out dict, isDownload, tz, eagerLoadingStrings);

            // Bundles the query result with everything ConvertToDC needs. The milestone id comes
            // from the filter built above.
            var bpInstanceMetric = new BPInstanceMetric { bp_id = bpid, view_id = viewID, milestone_id = _Filter.MilestoneId, shown_columns = shownColumns, attribute_dict = dict, total_count = totalItems, sub_view_id = subViewId, row_list = list };

            // Attachment ids are swapped for session attachment handles only for interactive
            // views. Downloads keep the database ids.
            if (!isDownload)
            {
                UpdateSessionVariable(bpInstanceMetric.row_list);
            }

            return ConvertToDC(bpInstanceMetric);
        }

        /// <summary>
        /// Precedence runs in this order: the caller's columns, then the sub-view's configured
        /// columns (both sorted by Rank), then a default list for view id 0 or -1, and otherwise an
        /// empty list.
        /// </summary>
        private List<ColumnParameter> GetShownColumns(ViewProfile viewProfile, List<ColumnParameter> shownColumns, int subViewId)
        {
            var subViewProfile = viewProfile.GetSubViewProfile(subViewId);
            // User specified the order explicitly, don't change it
            if (shownColumns != null && shownColumns.Any())
            {
                // OrderBy is a stable sort, so columns with equal Rank keep the caller's order.
                return shownColumns.OrderBy(c => c.Rank).ToList();
            }
            else if (subViewProfile?.Columns != null && subViewProfile.Columns.Any())
            {
                return subViewProfile.Columns.OrderBy(c => c.Rank).ToList();
            }
            // Default view or monitor all
            else if (viewProfile.ViewId == 0 || viewProfile.ViewId == -1)
            {
                // Use default shown columns order
                return new List<ColumnParameter>(InstanceConstants.DEFAULT_MONITOR_SINGLE_PROCESS_INSTANCE_COLUMNS);
            }
            // Any other view with no configured columns gets no columns, so its response has no
            // headers and no cells.
            return new List<ColumnParameter>();
        }

        /// <summary>
        /// Gets a list of path from BP instance level to ensure eager loading of the necessary tables
        /// </summary>
        private List<string> GetEagerLoadingStrings(List<ColumnParameter> columns, string search)
        {
            // Paths are only added with search text present. Step paths need an email column plus
            // a step-name, approver or milestone column; the attachment data path needs an
            // attachment column. Each path is added at most once.
            List<string> resultPathStrings = new List<string>();
            if (!string.IsNullOrWhiteSpace(search))
            {
                if (columns.Any(c => c.RegularColumnId == ReportRegularColumnName.EMAIL))
                {
                    if (columns.Any(c => c.RegularColumnId == ReportRegularColumnName.CURRENTSTEPNAME || c.RegularColumnId == ReportRegularColumnName.APPROVERLIST))
                    {
                        resultPathStrings.Add("cf_bp_worker_instances.cf_bp_steps");
                    }
                    if (columns.Any(c => c.RegularColumnId == ReportRegularColumnName.CURRENTMILESTONENAME))
                    {
                        resultPathStrings.Add("cf_bp_worker_instances.cf_bp_steps.cf_bp_milestones");
                    }
                }
                if (columns.Any(c => c.AttributeType == AttributeType.ATTACHMENT))
                {
                    resultPathStrings.Add("formatted_variables.cf_bp_data.cf_bp_attachment_data");
                }
            }
            return resultPathStrings;
        }

        /// <summary>
        /// SortingParser chooses the CLR type of the key, and reflection then closes
        /// GetSortExpression&lt;T&gt; over it. GetMethod looks the method up by its name string
        /// with Public | Static flags, so renaming it or changing its visibility makes GetMethod
        /// return null and the call throw.
        /// </summary>
        private IQuerySortParameter GetSortingMode(SortParameter sort, bool includeWeekends)
        {
            var sortType = SortingParser.GetSortType(sort, includeWeekends);
            var info = typeof(DrilldownServices).GetMethod("GetSortExpression", BindingFlags.Public | BindingFlags.Static)
                .MakeGenericMethod(sortType)
                .Invoke(null, new object[] { sort, includeWeekends });
            return (IQuerySortParameter)info;
        }

        /// <summary>
        /// Each block is guarded by the field selector, so fields that were not requested stay at
        /// their defaults and skip their database and role lookups.
        /// </summary>
        private InstanceMetricDCListResponse ConvertToDC(BPInstanceMetric bpInstanceMetric)
        {
            InstanceMetricDCListResponse instanceMetricDC = new InstanceMetricDCListResponse();

            if (_FieldSelector.IsSelected(() => instanceMetricDC.ReportName))
            {
                var viewProfile = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, bpInstanceMetric.view_id);
                instanceMetricDC.ReportName = viewProfile?.view_name;
            }
            if (_FieldSelector.IsSelected(() => instanceMetricDC.PageTitle))
            {
                instanceMetricDC.PageTitle = GetPageTitle(bpInstanceMetric.bp_id);
            }
            if (_FieldSelector.IsSelected(() => instanceMetricDC.MetricColumns))
            {
                instanceMetricDC.MetricColumns = GetMetricColumnDCList(bpInstanceMetric);
            }
            if (_FieldSelector.IsSelected(() => instanceMetricDC.InstanceMetricDCList))
            {
                instanceMetricDC.InstanceMetricDCList = GetInstanceMetricDCList(bpInstanceMetric);
            }
            if (_FieldSelector.IsSelected(() => instanceMetricDC.IsAdmin))
            {
                // User has admin role if user has admin role for every selected process
                var isAdmin = true;
                // IsAdmin is true only when the user has the process-admin role on every process
                // in the profile. An empty process list yields true. The loop keeps going after a
                // miss, but the result stays false.
                foreach (var bp in _ViewProfile.BpList)
                {
                    if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.VIEW_PROCESS_ADMIN_ROLE, bp.Id, TenantScope.DefaultBpId))
                    {
                        isAdmin = false;
                    }
                }
                instanceMetricDC.IsAdmin = isAdmin;
            }
            if (_FieldSelector.IsSelected(() => instanceMetricDC.AccessType))
            {
                var formsRoleObject = LfFormsRoles.Current.GetRoles(_WebApiContext.AppContext);

                // A system-wide monitor role grants the full monitor-instances access type,
                // whatever the per-process roles are.
                if (formsRoleObject.DoesHasRole(FormsSystemRole.MONITOR_INSTANCES_ROLE))
                {
                    instanceMetricDC.AccessType = FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE;
                }
                else
                {
                    // Starts from the full monitor-instances flags and ANDs in each process's role
                    // flags, so only flags shared by all processes survive. For example, if one
                    // process grants flags X|Y and another grants only Y, the result is Y. A
                    // process with no role entry yields NONE right away.
                    var accessType = FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE;
                    foreach (var process in _ViewProfile.BpList)
                    {
                        if (formsRoleObject.BusinessProcessRoles.ContainsKey(process.Id))
                        {
                            accessType &= formsRoleObject.BusinessProcessRoles[process.Id];
                        }
                        else
                        {
                            accessType = FormsBusinessProcessRole.NONE;
                            break;
                        }
                    }
                    instanceMetricDC.AccessType = accessType;
                }
            }
            if (_FieldSelector.IsSelected(() => instanceMetricDC.ReportAccessType))
            {
                var authorizationDc = _AuthorizationServices.GetReportAuthorization(bpInstanceMetric.view_id);
                instanceMetricDC.ReportAccessType = authorizationDc.AccessType;
            }
            if (_FieldSelector.IsSelected(() => instanceMetricDC.CanDeleteInstances))
            {
                // User has admin role if user has admin role for every selected process
                var isAdmin = true;
                // CanDeleteInstances uses the same all-processes admin rule as IsAdmin.
                foreach (var bp in _ViewProfile.BpList)
                {
                    if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.VIEW_PROCESS_ADMIN_ROLE, bp.Id, TenantScope.DefaultBpId))
                    {
                        isAdmin = false;
                    }
                }
                instanceMetricDC.CanDeleteInstances = isAdmin;
            }
            if (_FieldSelector.IsSelected(() => instanceMetricDC.TotalCount))
            {
                // This is the count of all matching instances before paging, not the number of
                // rows returned.
                instanceMetricDC.TotalCount = bpInstanceMetric.total_count;
            }
            return instanceMetricDC;
        }

        /// <summary>
        /// Replaces each attachment id in the rows with the value the session attachment store
        /// returns for it. HttpContext.Current is used, so this only works inside a web request.
        /// Null ids and -1 are left as they are, and -1 is what TryGetAttachmentData gives a
        /// deleted attachment.
        /// </summary>
        private void UpdateSessionVariable(List<BPInstanceView_New> bpList)
        {
            if (bpList.Any())
            {
                foreach (BPInstanceView_New bpInstanceRow in bpList)
                {
                    // update bp_user_files
                    if (bpInstanceRow.attachments != null)
                    {
                        foreach (AttachmentVariables attachment in bpInstanceRow.attachments)
                        {
                            if (attachment.attachment_id != null && attachment.attachment_id != -1)
                            {
                                // The session attachment store is fetched again for each
                                // attachment that is rewritten.
                                var importedAttachment = SessionVariables.Get(((ObnevioIdentity)HttpContext.Current.User.Identity).SID, ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User)).Attachments;
                                attachment.attachment_id = importedAttachment.AddAttach(attachment.attachment_id.ToString());
                            }
                        }
                    }
                }
            }
        }

        private string GetPageTitle(int? bpId)
        {
            // A title only exists for the step and milestone retrieval modes. In those modes bpId
            // must not be null, because .Value on a null bpId throws InvalidOperationException.
            if (_Filter.RetrievalMode == InstanceRetrievalMode.STEP || _Filter.RetrievalMode == InstanceRetrievalMode.MILESTONE)
            {
                var topProcess = cf_bp_processes.GetMainProcessOfBp(_WebApiContext.AppContext, bpId.Value);
                if (_Filter.FilterOnMilestone)
                {
                    // The milestone is searched among the main process's milestones. If none has
                    // the filter's milestone id, the title is null.
                    var milestone = cf_bp_milestones.GetMilestonesByProcessId(_WebApiContext.AppContext, topProcess.process_id, true).FirstOrDefault(m => m.milestone_id == _Filter.MilestoneId);
                    return milestone?.name;
                }
                else if (_Filter.FilterOnStep)
                {
                    List<int> stepIds = new List<int>();
                    stepIds.Add(_Filter.StepId);
                    var step = _WebApiContext.BusinessProcessRepository.GetStepsByIds(bpId.Value, stepIds.ToArray()).FirstOrDefault();
                    if (step != null)
                    {
                        // A step in a top-level process shows its bare name. A step inside a
                        // sub-process is shown as "process name: step name".
                        return step.cf_bp_processes.parent_process_id == null ? step.name : $"{step.cf_bp_processes.process_name}: {step.name}";
                    }
                }
            }
            // Other retrieval modes, and a step id that is not found, give no title.
            return null;
        }

        /// <summary>
        /// Builds the header list in shown-column order. A regular column needs an entry in
        /// _columnDict, and a variable column needs a grouping id; columns matching neither are
        /// skipped.
        /// </summary>
        private MetricColumnDCList GetMetricColumnDCList(BPInstanceMetric bpInstanceMetric)
        {
            var metricColumnDCList = new MetricColumnDCList();
            foreach (var columnParameter in bpInstanceMetric.shown_columns)
            {
                if (columnParameter.RegularColumnId != null && _columnDict.ContainsKey(columnParameter.RegularColumnId.Value))
                {
                    var metricColumnDC = new MetricColumnDC();
                    // The header ID is the regular column id in string form. Variable headers use
                    // the grouping Guid string instead, which lets the two kinds be told apart.
                    metricColumnDC.ID = columnParameter.RegularColumnId.ToString();
                    metricColumnDC.DisplayName = _ViewProfile.GetRegularColumnDisplayName(columnParameter.RegularColumnId.Value, bpInstanceMetric.sub_view_id);
                    // The data type name comes from the CLR type VariableHelper maps the regular
                    // column to.
                    metricColumnDC.DataType = VariableHelper.Current.GetReportRegularColumnType(columnParameter.RegularColumnId.Value).Name;
                    metricColumnDCList.Add(metricColumnDC);
                }
                else if (columnParameter.AttributesGroupingId != null)
                {
                    // AddVariableColumn adds to and returns the same list. It adds nothing when
                    // attribute_dict is null.
                    metricColumnDCList = AddVariableColumn(columnParameter.AttributesGroupingId.Value, bpInstanceMetric, metricColumnDCList);
                }
            }
            return metricColumnDCList;
        }

        /// <summary>
        /// Produces one InstanceMetricDC per row, and each row's RowData holds one cell per shown
        /// column in header order. The columns list is built once and is only used to find cell
        /// positions when padding collection cells.
        /// </summary>
        private InstanceMetricDCList GetInstanceMetricDCList(BPInstanceMetric bpInstanceMetric)
        {
            var instanceMetricDCList = new InstanceMetricDCList();
            var columns = GetColumnsFromParameters(bpInstanceMetric.shown_columns, bpInstanceMetric.attribute_dict);
            foreach (var row in bpInstanceMetric.row_list)
            {
                InstanceMetricDC instanceMetricDC = new InstanceMetricDC();
                var rowData = new List<object>();
                // For each collection name, the largest number of elements any of its columns has
                // in this row. AddVariableData fills it in, and the padding step below reads it.
                var maxVarElementSize = new Dictionary<string, int>();
                foreach (var parameter in bpInstanceMetric.shown_columns)
                {
                    if (parameter.RegularColumnId != null && _columnDict.ContainsKey(parameter.RegularColumnId.Value))
                    {
                        var column = _columnDict[parameter.RegularColumnId.Value];
                        // Regular columns come in three kinds: values gathered from the row's
                        // worker instances (one per worker), a projection of a user stub, or a
                        // plain property of the row view.
                        if (column.workerInstancePath != null)
                        {
                            AddWorkerInstanceData(ref rowData, column, row);
                        }
                        else if (column.userStubPath != null)
                        {
                            var userStub = column.bpInstanceViewPath(row) as UserStubDC;
                            rowData.Add(column.userStubPath(userStub));
                        }
                        else
                        {
                            var value = column.bpInstanceViewPath(row);

                            // Enums will be serialized to their names. Ex. ROUTING_MAIN_INSTANCE_STATUS.ACTIVE => ACTIVE.
                            // For a static report (Excel export), use the enum's DescriptionAttribute. Ex. ROUTING_MAIN_INSTANCE_STATUS.ACTIVE => Active
                            if (_InstanceMetricQueryParameters.ReportingMode == ReportingMode.STATIC
                                && parameter.RegularColumnId == ReportRegularColumnName.RUNNINGSTATUS)
                            {
                                // The raw value must be a boxed RoutingMainInstanceStatus here, or
                                // the cast throws.
                                value = ((RoutingMainInstanceStatus)value).GetDisplayStringForSorting();
                            }

                            // Numbers must be culture invariant in static reports (Excel files). For example,
                            //      "1,000,000" => "1,000" if the user switches the decimal seperator to a comma.
                            // If the number is still culture variant, the Excel parser will fail silently.
                            if (_InstanceMetricQueryParameters.ReportingMode == ReportingMode.STATIC
                                && parameter.RegularColumnId == ReportRegularColumnName.DURATION
                                && value != null)
                            {
                                // For example, 1234.5 always becomes "1234.5", whatever the
                                // current culture. A null duration is left as null.
                                value = ((double)value).ToString(CultureInfo.InvariantCulture);
                            }

                            rowData.Add(value);
                        }
                    }
                    else if (parameter.AttributesGroupingId != null)
                    {
                        // A variable column is rebuilt for every row, with the variable_list
                        // accessor and the grouping's attribute ids. Indexing attribute_dict
                        // throws when the grouping was not loaded.
                        var column = new Column(parameter.AttributesGroupingId.ToString(),
                            EntityModels.QueryObjects.Utility.CreatePropertyAccessor<BPInstanceView_New, object>("variable_list"),
                            parameter.AttributesGroupingId,
                            bpInstanceMetric.attribute_dict[parameter.AttributesGroupingId.Value].Select(i => i.attribute_id).ToList(),
                            parameter.AttributeType);

                        // List columns split checkbox text and attachment columns extract file
                        // names. AddVariableData only applies these processors in static mode.
                        if (column.attributeType == AttributeType.LIST)
                        {
                            column.listVariableProcessor = v => WebCommonCtrls.StringUtility.GetCheckboxValuesAsList(v, FormsResource.Properties.Resources.STR_OTHER_BLANK);
                        }
                        else if (column.attributeType == AttributeType.ATTACHMENT)
                        {
                            column.listVariableProcessor = v => WebCommonCtrls.StringUtility.GetFileNames(v);
                        }
                        AddVariableData(ref rowData, column, row, bpInstanceMetric.attribute_dict, ref maxVarElementSize);
                    }
                }

                // For each collection seen in this row, every list cell of a column in that
                // collection is padded with nulls to the row's largest size, so repeated values
                // line up across columns. For example, with columns A holding 3 values and B
                // holding 1, B becomes [v, null, null].
                if (maxVarElementSize?.Count > 0 && bpInstanceMetric.attribute_dict?.Count > 0)
                {
                    var attributeDicts = bpInstanceMetric.attribute_dict.ToArray();
                    foreach (var collection in maxVarElementSize)
                    {
                        var collectionName = collection.Key;
                        var expectedSize = collection.Value;

                        // A grouping belongs to a collection when its first attribute item has
                        // that collection_name.
                        var matchAttrGroupIds = attributeDicts.Where(pr => string.Equals(pr.Value.FirstOrDefault()?.collection_name, collectionName))
                            .Select(item => item.Key);

                        foreach (var col in columns.Where(col => col.attributeGroupId.HasValue && matchAttrGroupIds.Contains(col.attributeGroupId.Value)))
                        {
                            // The column's index in columns is used as its position in rowData,
                            // which holds because every shown column adds exactly one cell, in the
                            // same order.
                            var i = columns.IndexOf(col);
                            if (rowData.Count > i)
                            {
                                // Only cells that are string lists get padded. Single values and
                                // null cells fail the as cast and are left alone.
                                var temp = rowData.ElementAt(i) as List<string>;
                                var val = temp;
                                if (temp != null && val.Count < expectedSize)
                                {
                                    val.AddRange(Enumerable.Repeat<string>(null, expectedSize - val.Count));
                                }
                            }
                        }
                    }
                }

                instanceMetricDC.InstanceID = row.bp_instance_id;
                instanceMetricDC.InstanceStartDate = row.start_date;
                instanceMetricDC.InstanceName = row.title;
                instanceMetricDC.ProcessName = row.process_name;
                instanceMetricDC.BpId = row.bp_id;
                instanceMetricDC.SuspendedServiceTasks = row.suspended_service_tasks.ToList();
                instanceMetricDC.SuspendedSignalEvents = row.suspended_signal_events.ToList();
                instanceMetricDC.SuspendedErrorEvents = row.suspended_error_events.ToList();
                instanceMetricDC.SuspendedGateway = row.suspended_gateways.ToList();
                instanceMetricDC.SuspendedSubProcesses = row.suspended_sub_processes.ToList();
                instanceMetricDC.SuspendedTasksCount = row.suspended_tasks_count;
                instanceMetricDC.Status = row.main_status;
                // Completed, terminated, terminating and faulted instances report 0 steps. Others
                // report how many work instances the row view holds.
                instanceMetricDC.MaxStepSize = row.main_status == (int)RoutingMainInstanceStatus.COMPLETED
                                            || row.main_status == (int)RoutingMainInstanceStatus.TERMINATED
                                            || row.main_status == (int)RoutingMainInstanceStatus.TERMINATING
                                            || row.main_status == (int)RoutingMainInstanceStatus.FAULTED
                                            ? 0 : row.work_instances.Count();
                instanceMetricDC.MaxVarElementSize = maxVarElementSize;
                instanceMetricDC.RowData = rowData;
                instanceMetricDC.hasError = row.hasError;
                instanceMetricDC.IsArchived = row.is_archived;
                instanceMetricDCList.Add(instanceMetricDC);
            }
            return instanceMetricDCList;
        }


        /// <summary>
        /// Uses the same selection rules as the cell loop, so the position of each Column here
        /// matches its cell in rowData. When attributeDict is null, variable columns are left out.
        /// </summary>
        private List<Column> GetColumnsFromParameters(List<ColumnParameter> columnParameters, Dictionary<Guid, List<EntityModels.BPInstanceAttrItem>> attributeDict)
        {
            var list = new List<Column>();
            Func<BPInstanceView_New, object> var = EntityModels.QueryObjects.Utility.CreatePropertyAccessor<BPInstanceView_New, object>("variable_list");

            foreach (var parameter in columnParameters)
            {
                if (parameter.RegularColumnId != null && _columnDict.ContainsKey(parameter.RegularColumnId.Value))
                {
                    list.Add(_columnDict[parameter.RegularColumnId.Value]);
                }
                else if (parameter.AttributesGroupingId != null && attributeDict != null)
                {
                    // Uses one shared variable_list accessor for every variable column, and
                    // attribute ids from the grouping's loaded items.
                    list.Add(new Column(parameter.AttributesGroupingId.ToString(), var, parameter.AttributesGroupingId, attributeDict[parameter.AttributesGroupingId.Value].Select(i => i.attribute_id).ToList(), parameter.AttributeType));
                }
            }
            return list;
        }

        /// <summary>
        /// Column metadata is taken from the first attribute item of the grouping. If the
        /// grouping's list is empty, sampleVar is null and the property reads throw.
        /// </summary>
        private MetricColumnDCList AddVariableColumn(Guid attributeGroupId, BPInstanceMetric bpInstanceMetric, MetricColumnDCList metricColumnDCList)
        {
            var metricColumnDC = new MetricColumnDC();
            metricColumnDC.ID = attributeGroupId.ToString();
            if (bpInstanceMetric.attribute_dict != null)
            {
                var sampleVar = bpInstanceMetric.attribute_dict[attributeGroupId].FirstOrDefault();
                // attribute_type is stored as the enum's description text and is turned back into
                // AttributeType to look up the CLR type name.
                var dataType = EnumUtility.GetValueFromDescription<AttributeType>(sampleVar.attribute_type);
                metricColumnDC.AttributeType = sampleVar.attribute_type;
                metricColumnDC.PrimitiveType = sampleVar.primitive_type;
                metricColumnDC.DataType = VariableHelper.Current.GetAttributeTypeType(dataType).Name;
                // Display name precedence: the sub-view override, then the grouping name, then the
                // attribute's own name.
                metricColumnDC.DisplayName = _ViewProfile.GetVariableColumnDisplayName(attributeGroupId, bpInstanceMetric.sub_view_id) ?? sampleVar.attribute_grouping_name ?? sampleVar.attribute_name;
                metricColumnDC.CollectionName = sampleVar.collection_name;
                metricColumnDC.ParentId = sampleVar.parent_id;
                metricColumnDCList.Add(metricColumnDC);
            }
            return metricColumnDCList;
        }

        /// <summary>
        /// Values are taken per worker instance, ordered by step name. Exactly one cell is added:
        /// null when every value is null (which includes having no workers, because All on an empty
        /// sequence is true), the bare value for a single worker in interactive mode, and a list
        /// otherwise. Static mode always gets a list.
        /// </summary>
        private void AddWorkerInstanceData(ref List<object> rowData, Column column, BPInstanceView_New row)
        {
            // workerInstances stays lazy, so All, Count and ToList below each enumerate the source
            // again.
            IEnumerable<object> workerInstances = (column.bpInstanceViewPath(row) as IEnumerable<WorkerInstanceViewForInstanceTable>)
                .OrderBy(wi => wi.step_name)
                .Select(r => column.workerInstancePath(r));
            if (workerInstances.All(f => f == null))
            {
                rowData.Add(null);
                return;
            }

            if (workerInstances.Count() == 1)
            {
                if (_InstanceMetricQueryParameters.ReportingMode == ReportingMode.STATIC)
                {
                    rowData.Add(workerInstances.ToList());
                }
                else
                {
                    rowData.Add(workerInstances.FirstOrDefault());
                }
            }
            else
            {
                rowData.Add(workerInstances.ToList());
            }
        }

        /// <summary>
        /// Takes the row's variable data for the column's attributes, fills gaps in repeat ids,
        /// flattens the values into strings, records the size for the column's collection, and adds
        /// exactly one cell to rowData.
        /// </summary>
        private void AddVariableData(ref List<object> rowData, Column column, BPInstanceView_New row, Dictionary<Guid, List<EntityModels.BPInstanceAttrItem>> parentMapping, ref Dictionary<string, int> maxVarElementSize)
        {
            IEnumerable<VariableData> varList = (column.bpInstanceViewPath(row) as IEnumerable<VariableData>);
            var attributeGroupId = column.attributeGroupId.Value;

            // Ordering by repeat_id means Last() gives the highest repeat id, which is used as the
            // expected count.
            var variableInColl = varList.Where(v => column.attributeList.Contains(v.attribute_id)).OrderBy(i => i.repeat_id).ToList();
            if (variableInColl.Count > 0)
            {
                // For example, with repeat ids 1 and 3 present, the count 2 is less than 3, so the
                // range 1..3 gives item 1, a placeholder holding "", and item 3. The placeholder's
                // "" later becomes null.
                var maxRepeatId = variableInColl.Last().repeat_id;

                // for any attibutes in submission table that didn't have variable data
                // serializing data need the default empty string to create columns in excel
                if (variableInColl.Count < maxRepeatId)
                {
                    // loop through all repeated ids from 1, to infill any missing ids
                    variableInColl = Enumerable.Range(1, maxRepeatId).Select(idx =>
                                                    variableInColl.FirstOrDefault(item => item.repeat_id == idx) ??
                                                    new VariableData()
                                                    {
                                                        values = new List<string>() { "" }
                                                    }).ToList();
                }
            }

            // An attachment item collapses into one string of concatenated id/name fragments, so
            // it adds one element whatever its file count, and zero elements when it has no files.
            // For example, two files give
            // "<id>5</id><name>a.pdf</name><id>6</id><name>b.pdf</name>".
            var testVarList = variableInColl.SelectMany(vd =>
            {
                if (vd is AttachmentVariableData item)
                {
                    List<string> attachmentVars = new List<string>();
                    foreach (AttachmentVariables attachment in item.values)
                    {
                        if (attachmentVars.Count == 0)
                        {
                            attachmentVars.Add(string.Format("<id>{0}</id><name>{1}</name>", attachment.attachment_id, attachment.file_name));
                        }
                        else
                        {
                            attachmentVars[0] = string.Format("{0}<id>{1}</id><name>{2}</name>", attachmentVars[0], attachment.attachment_id, attachment.file_name);
                        }
                    }
                    return attachmentVars;
                }
                else
                {
                    return vd.values;
                }
            })
            .Select(w => w == "" ? null : w);

            // testVarList is lazy, so this count and each later use run the projection again.
            var eleSize = testVarList.Count();

            var collectionName = parentMapping[attributeGroupId].FirstOrDefault()?.collection_name;
            if (collectionName != null)
            {
                // Keeps the largest element count seen for the collection in this row. Columns
                // outside any collection are not tracked.
                if (!maxVarElementSize.ContainsKey(collectionName) || eleSize > maxVarElementSize[collectionName])
                {
                    maxVarElementSize[collectionName] = eleSize;
                }
            }

            // Static reports shouldn't delimit repeated attributes or list data with a comma.
            // A comma will split the data to separate cells in static formats, such as Excel.
            if (_InstanceMetricQueryParameters.ReportingMode == ReportingMode.STATIC && column.listVariableProcessor != null)
            {
                // In static mode a column with a list processor gets processed lists. Inside a
                // collection the cell is a list of lists, and outside one it is only the first
                // value's list.
                rowData.Add(GetListVariableValues(testVarList, column.listVariableProcessor, collectionName));    
                return;
            }

            // && binds tighter than ||, so the cell is a single value when there are no values, or
            // when there is exactly one value outside a collection. Columns inside a collection
            // always get a list, even with one value.
            if (eleSize == 0 || eleSize == 1 && collectionName == null)
            {
                var value = testVarList.FirstOrDefault();


                // Static reports injects invalid timestamps, such as 2022-01-01T00:00:00.000 => 2022-01-01 00:00:00.000
                if (value != null 
                    && _InstanceMetricQueryParameters.ReportingMode == ReportingMode.STATIC 
                    && (column.attributeType == EntityModels.AttributeType.DATE_TIME))
                {
                    // For example, "2022-01-01 00:00:00.000" becomes "2022-01-01T00:00:00.000".
                    // Every space in the value is replaced.
                    value = value.Replace(" ", "T");
                }

                rowData.Add(value);
            }
            else
            {
                rowData.Add(testVarList.ToList());
            }    
        }

        /// <summary>
        /// Runs the processor on each value. With no parent collection only the first result is
        /// returned, which is null when there are no values. Otherwise all results are returned as
        /// a list.
        /// </summary>
        private object GetListVariableValues(IEnumerable<string> variableValues, Func<string, List<string>> listVariableProcessor, string parent)
        {
            var dataList = variableValues.Select(v => listVariableProcessor(v));
            if (parent == null)
            {
                return dataList.FirstOrDefault();
            }
            else
            {
                return dataList.ToList();
            }
        }

        /// <summary>
        /// Must stay public, static and under this name, because GetSortingMode finds it by
        /// reflection. It turns the sort parameter into a typed key selector over main instances.
        /// </summary>
        public static IQuerySortParameter GetSortExpression<T>(SortParameter sort, bool includeWeekends)
        {
            var sortExpression = SortingParser.ConvertParameterToLinq<cf_bp_main_instances, T>(sort, includeWeekends);
            var sortsInfo = new QuerySortParameter<cf_bp_main_instances, T>();
            sortsInfo.SortKey = (Expression<Func<cf_bp_main_instances, T>>)sortExpression;
            return sortsInfo;
        }

        private IEnumerable<cf_bp_main_instances> GetMainInstanceData<TSort, TThenSort>(
            Expression<Func<cf_bp_main_instances, TSort>> sortExpression,
            SortDirection sortDirection,
            Expression<Func<cf_bp_main_instances, TThenSort>> thenExpression,
            SortDirection thenDirection,
            BPInstancesFilter filter,
            bool includeArchivedInstance,
            int pageIndex, int? pageSize, out int totalItemCount, List<string> eagerLoadingStrings = null)
        {
            // The where-expression covers the profile's process ids, the archive flag and the
            // filter criteria.
            Expression<Func<cf_bp_main_instances, bool>> where = _WebApiContext.BusinessProcessRepository.
                GetFilterByCriteria(_ViewProfile.BpList.Select(bp => bp.Id).ToList(), includeArchivedInstance, filter);

            // If this filter can be applied at the SQL level, then just apply and return the filter.
            if (!filter.requiresPostProcessing)
            {
                // Filtering, sorting, counting and paging all run in the database.
                return GetNonPostProcessedMainInstances(where, sortExpression, sortDirection, thenExpression, thenDirection, filter, pageIndex, pageSize, out totalItemCount, eagerLoadingStrings);
            }
            else
            {
                // The filter has a part that cannot be translated to SQL, so it is applied in
                // memory.
                return GetPostProcessedMainInstances(where, sortExpression, sortDirection, thenExpression, thenDirection, filter, pageIndex, pageSize, out totalItemCount, eagerLoadingStrings);
            }
        }

        /// <summary>
        /// Retrieves main instances that do not require post processing, not using LINQ to objects.
        /// </summary>
        private IEnumerable<cf_bp_main_instances> GetNonPostProcessedMainInstances<TSort, TThenSort>(
            Expression<Func<cf_bp_main_instances, bool>> where,
            Expression<Func<cf_bp_main_instances, TSort>> sortExpression,
            SortDirection sortDirection,
            Expression<Func<cf_bp_main_instances, TThenSort>> thenExpression,
            SortDirection thenDirection,
            BPInstancesFilter filter,
            int pageIndex, int? pageSize, out int totalItemCount, List<string> eagerLoadingStrings = null)
        {
            IQueryable<cf_bp_main_instances> query = _WebApiContext.AppContext.GetPersistenceContext().cf_bp_main_instances.Where(where).OrderBy(sortExpression);

            // The four direction combinations map to the matching OrderBy/ThenBy pair. Calling
            // OrderBy or OrderByDescending again sets the final primary order of the query.
            if (sortDirection == SortDirection.ASCENDING && thenDirection == SortDirection.ASCENDING)
            {
                query = query.OrderBy(sortExpression).ThenBy(thenExpression);
            }
            else if (sortDirection == SortDirection.ASCENDING && thenDirection == SortDirection.DESCENDING)
            {
                query = query.OrderBy(sortExpression).ThenByDescending(thenExpression);
            }
            else if (sortDirection == SortDirection.DESCENDING && thenDirection == SortDirection.ASCENDING)
            {
                query = query.OrderByDescending(sortExpression).ThenBy(thenExpression);
            }
            else if (sortDirection == SortDirection.DESCENDING && thenDirection == SortDirection.DESCENDING)
            {
                query = query.OrderByDescending(sortExpression).ThenByDescending(thenExpression);
            }

            // The count runs as its own query over the filtered set, before paging.
            totalItemCount = query.Count();

            if (pageSize != null)
            {
                // For example, page 3 with size 20 skips 40 rows and takes 20. A null pageSize
                // returns every match.
                query = query.Skip((pageIndex - 1) * (int)pageSize).Take((int)pageSize);
            }

            // The query is returned without running. Rows are only fetched when the caller
            // enumerates it.
            return query;
        }

        /// <summary>
        /// Retrieves main instances that require post processing, making use of LINQ to objects by loading every main instance into memory.
        /// </summary>
        private IEnumerable<cf_bp_main_instances> GetPostProcessedMainInstances<TSort, TThenSort>(
            Expression<Func<cf_bp_main_instances, bool>> where,
            Expression<Func<cf_bp_main_instances, TSort>> sortExpression,
            SortDirection sortDirection,
            Expression<Func<cf_bp_main_instances, TThenSort>> thenExpression,
            SortDirection thenDirection,
            BPInstancesFilter filter,
            int pageIndex, int? pageSize, out int totalItemCount, List<string> eagerLoadingStrings = null)
        {
            // DoViewQuery applies the where-expression, both sorts and the include paths. The
            // compiled post-processing predicate then runs in memory, so every database match is
            // loaded before paging.
            IEnumerable<cf_bp_main_instances> query = _InstanceQueryObject.DoViewQuery(where, sortExpression, sortDirection, thenExpression, thenDirection, eagerLoadingStrings, _WebApiContext.AppContext);

            query = query.Where(filter.postProcessingExpression.Compile());

            totalItemCount = query.Count();

            if (pageSize != null)
            {
                // Paging happens in memory, after the post-processing filter, with the same
                // 1-based page arithmetic as the database path.
                query = query.Skip((pageIndex - 1) * (int)pageSize).Take((int)pageSize);
            }

            return query;
        }


        /// <summary>
        /// Returns the page of row views for the filter. A filter conflict returns an empty list
        /// with a zero count. Otherwise it loads attribute items for the shown groupings, queries
        /// main instances, converts them, and fills each row's variable list.
        /// </summary>
        public List<BPInstanceView_New> GetBPInstanceDataByID<TSort, TThenSort>(
            int? bpId,
            bool includeArchivedInstance,
            Expression<Func<cf_bp_main_instances, TSort>> sortExpression,
            SortDirection sortDirection,
            Expression<Func<cf_bp_main_instances, TThenSort>> thenExpression,
            SortDirection thenDirection,
            bool useShowList,
            List<Guid> shownAttributesGroupingKeys,
            BPInstancesFilter filter, int pageIndex, int pageSize, out int totalItemCount,
            out Dictionary<Guid, List<BPInstanceAttrItem>> shownAttributeDict,
            bool forExport, string timeZone = "UTC", List<string> eagerLoadingStrings = null)
        {
            totalItemCount = 0;
            // Both out parameters are set first so the early return is valid. shownAttributeDict
            // stays null when no grouping keys are given.
            shownAttributeDict = null;

            if (filter.FilterConflict)
            {
                return new List<BPInstanceView_New>();
            }

            // get all the dataset related to the shownAttributes
            List<int> attributeList = new List<int>();
            if (shownAttributesGroupingKeys != null && shownAttributesGroupingKeys.Any())
            {
                shownAttributeDict = new Dictionary<Guid, List<EntityModels.BPInstanceAttrItem>>();

                using (var datasetRepository = new DatasetRepository(_WebApiContext.AppContext))
                using (var bpRepo = new BusinessProcessRepository(_WebApiContext.AppContext))
                {
                    var attrGrpIdToDatasetMap = datasetRepository.GetAttrGrpIdToDatasetMap(shownAttributesGroupingKeys);

                    foreach (var attrGrpId in shownAttributesGroupingKeys)
                    {
                        // Datasets whose member is deleted are skipped.
                        var datasets = attrGrpIdToDatasetMap[attrGrpId].Where(d => !d.member.is_deleted);
                        var attrGrpKey = datasetRepository.FindAgk(attrGrpId);
                        foreach (var d in datasets)
                        {
                            var attrGrp = bpRepo.ConvertToBPInstanceAttrItem(d);
                            // Items that cannot be converted are dropped. Their attribute ids are
                            // then never added to attributeList, so no variable data is kept for
                            // them.
                            if (attrGrp != null)
                            {
                                attrGrp.attribute_grouping_name = attrGrpKey.attributes_grouping_name;
                                attrGrp.attribute_grouping_id = attrGrpKey.attributes_grouping_key_guid;
                                // Groups the converted items by grouping key. The grouping name
                                // and id from FindAgk are stamped on each item so headers can show
                                // the grouping name.
                                if (!shownAttributeDict.ContainsKey(attrGrpId))
                                {
                                    shownAttributeDict[attrGrpId] = new List<EntityModels.BPInstanceAttrItem> { attrGrp };
                                }
                                else
                                {
                                    shownAttributeDict[attrGrpId].Add(attrGrp);
                                }
                                // ConvertToBPInstanceView keeps only the data rows whose attribute
                                // id is in this list, so when no variable column is shown, rows
                                // carry no variable data.
                                attributeList.Add(d.attribute_id);
                            }
                        }
                    }
                }
            }


            // ToList runs the query, converting each main instance while the page is enumerated.
            var itemList = GetMainInstanceData(sortExpression, sortDirection, thenExpression, thenDirection, filter,
                includeArchivedInstance, pageIndex, pageSize, out totalItemCount,
                eagerLoadingStrings).Select(mi => ConvertToBPInstanceView(mi, filter, timeZone, attributeList)).ToList();

            itemList = ProcessInstanceVariableData(itemList, forExport);

            return itemList;
        }

        /// <summary>
        /// Runs one query per data row. A deleted attachment keeps its file name but gets id -1,
        /// which UpdateSessionVariable skips.
        /// </summary>
        private List<AttachmentVariables> TryGetAttachmentData(cf_bp_data bpData)
        {
            var attachments = _WebApiContext.AppContext.GetPersistenceContext().cf_bp_data
                                        .Where(d => d.bp_data_id == bpData.bp_data_id)
                                        .SelectMany(d => d.cf_bp_attachment_data.Select(a => new AttachmentVariables
                                        {
                                            file_name = a.file_name,
                                            attachment_id = a.is_deleted ? -1 : a.attachment_id,
                                        }));

            return attachments.ToList();

        }

        /// <summary>
        /// Builds each instance's variable_list keyed by member_path. A later data row with the
        /// same path replaces an earlier one, and a row with a null value removes any earlier entry
        /// for its path, so the result depends on the order of the submissions' data.
        /// </summary>
        private List<BPInstanceView_New> ProcessInstanceVariableData(List<BPInstanceView_New> mainInstanceList, bool forExport)
        {
            foreach (var mainInstance in mainInstanceList)
            {
                var ndVariableWithRepeatId = new Dictionary<string, VariableData>();
                var bpDatas = mainInstance.variable_data;
                foreach (cf_bp_data bpData in bpDatas)
                {
                    if (bpData.value == null)
                    {
                        if (ndVariableWithRepeatId.ContainsKey(bpData.member_path))
                        {
                            ndVariableWithRepeatId.Remove(bpData.member_path);
                        }
                        continue;
                    }

                    // The attachment lookup runs for every data row with a value, whether or not
                    // its member is an attachment.
                    var attachmentVariables = TryGetAttachmentData(bpData);

                    // A row is treated as an attachment only when its member type matches and at
                    // least one attachment record exists. Otherwise its value is kept as a plain
                    // string.
                    if (bpData.cf_bp_dataset.member.member_type_id == AttachmentMemberTypeId && attachmentVariables.Any())
                    {
                        // Exports skip collecting instance-level attachments, so
                        // UpdateSessionVariable has nothing to rewrite for them.
                        if (forExport == false) //Do not need to populate attachements if this is an export
                        {
                            if (mainInstance.attachments == null)
                            {
                                mainInstance.attachments = new HashSet<AttachmentVariables>();
                            }
                            // UnionWith only adds attachments the set does not already consider
                            // equal.
                            mainInstance.attachments.UnionWith(attachmentVariables);
                        }

                        // repeat_id is parsed from the member path. AddVariableData uses it to
                        // order values and fill gaps.
                        ndVariableWithRepeatId[bpData.member_path] = new AttachmentVariableData
                        {
                            attribute_id = bpData.attribute_id,
                            member_path = bpData.member_path,
                            values = attachmentVariables,
                            member_type = bpData.cf_bp_dataset.member.GetPrimitiveType().ToString(),
                            repeat_id = member.GetResumeIdFromMemberPath(bpData.member_path),
                        };
                    }
                    else
                    {
                        ndVariableWithRepeatId[bpData.member_path] = new VariableData
                        {
                            attribute_id = bpData.attribute_id,
                            member_path = bpData.member_path,
                            values = new string[] { bpData.value },
                            member_type = bpData.cf_bp_dataset.member.GetPrimitiveType().ToString(),
                            repeat_id = member.GetResumeIdFromMemberPath(bpData.member_path),
                        };
                    }
                }
                // Values come out of the dictionary in no guaranteed order. AddVariableData sorts
                // them by repeat_id itself.
                mainInstance.variable_list = ndVariableWithRepeatId.Values.ToList();
            }
            return mainInstanceList;
        }

        /// <summary>
        /// Flattens one main instance into a row view: worker summaries, status, dates converted to
        /// timeZone, variable data limited to attributesToShow, cycle time, and worker id lists
        /// grouped by step type.
        /// </summary>
        public BPInstanceView_New ConvertToBPInstanceView(cf_bp_main_instances mainInstance, BPInstancesFilter filter,
            string timeZone, List<int> attributesToShow)
        {
            var row = new BPInstanceView_New();

            // && binds tighter than ||, so a worker whose parent is suspended passes this filter
            // no matter what the other conditions say.
            Expression<Func<cf_bp_worker_instances, bool>> loopExpr = (wi) => wi.status != RoutingInstanceStatus.SUSPENDED &&
                                (wi.status != RoutingInstanceStatus.RUNNING || wi.status != RoutingInstanceStatus.WAITING) &&
                                (wi.status != RoutingInstanceStatus.COMPLETED || wi.status != RoutingInstanceStatus.TERMINATED) &&
                                wi.parent_instance_id == null || wi.cf_bp_worker_instances_parent.status == RoutingInstanceStatus.SUSPENDED;

            IEnumerable<WorkerInstanceViewForInstanceTable> workerInstances = new List<WorkerInstanceViewForInstanceTable>();
            // AsQueryable over the loaded collection keeps the query lazy, so
            // ConvertToWorkerInstanceView runs again every time workerInstances is enumerated
            // below.
            workerInstances = mainInstance.cf_bp_worker_instances.AsQueryable().Where(w => w.status != RoutingInstanceStatus.TERMINATED).Where(loopExpr)
                                        .Select(wi => ConvertToWorkerInstanceView(wi, timeZone));

            //Provide instance error state if it exists
            row.hasError = InstanceHasError(mainInstance.bp_instance_id);
            // The error flag set above costs one database query per row.
            row.bp_instance_id = mainInstance.bp_instance_id;
            row.title = mainInstance.title;

            row.main_status = mainInstance.status == (int)RoutingMainInstanceStatus.ACTIVE && workerInstances.Any(w => w.status == (int)RoutingInstanceStatus.WAITING || w.status == (int)RoutingInstanceStatus.RUNNING) ? (int)RoutingMainInstanceStatus.ACTIVE : mainInstance.status;
            // Completed, terminated, terminating and faulted instances get one empty view per
            // worker, so their workers are counted but carry no detail. Other instances get the
            // filtered worker views.
            row.work_instances = mainInstance.status == (int)RoutingMainInstanceStatus.COMPLETED || mainInstance.status == (int)RoutingMainInstanceStatus.TERMINATED || mainInstance.status == (int)RoutingMainInstanceStatus.TERMINATING || mainInstance.status == (int)RoutingMainInstanceStatus.FAULTED ? mainInstance.cf_bp_worker_instances.Select(r3 => new WorkerInstanceViewForInstanceTable()) : workerInstances.Where(w => w.status != (int)RoutingInstanceStatus.TERMINATED);
            row.process_id = mainInstance.process_id;
            row.process_name = mainInstance.bp_name;
            row.bp_id = mainInstance.cf_bp_processes.cf_business_processes.bp_id;
            row.initiator = new UserStubDC(mainInstance.cf_user_snapshot);
            // The initiator IP comes from the earliest submission by submission id. The row has no
            // IP when the instance has no submission.
            var submission = mainInstance.cf_submissions.OrderBy(s => s.submission_id).FirstOrDefault();
            if (submission != null)
            {
                row.initiator_ip_address = submission.ip_address_internal;
            }
            // Stored dates are treated as UTC, converted to timeZone and formatted without an
            // offset, for example "2022-01-01T09:30:00.000". A missing date gives null.
            row.last_updated = mainInstance.lastacted_date.HasValue ? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(mainInstance.lastacted_date.Value, DateTimeKind.Utc), "UTC", timeZone).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff") : null;
            row.start_date = mainInstance.start_date.HasValue ? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(mainInstance.start_date.Value, DateTimeKind.Utc), "UTC", timeZone).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff") : null;
            row.end_date = mainInstance.end_date.HasValue ? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(mainInstance.end_date.Value, DateTimeKind.Utc), "UTC", timeZone).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff") : null;
            // Keeps data rows of every submission whose member exists, is not deleted and is in
            // attributesToShow. The result stays lazy until ProcessInstanceVariableData enumerates
            // it.
            row.variable_data = mainInstance.cf_submissions.SelectMany(s => s.cf_bp_data.Where(d => d.cf_bp_dataset.member != null
                                                                                            && !d.cf_bp_dataset.member.is_deleted
                                                                                            && attributesToShow.Contains(d.attribute_id)));
            // Null unless both dates exist. When weekends are excluded (IncludeWeekends is null or
            // false), DateDiffExcludingWeekends compares the local-time dates. Otherwise the value
            // is the minutes between the UTC dates; for example, 10:00 to 11:30 gives 90.
            row.cycle_time = mainInstance.start_date.HasValue && mainInstance.end_date.HasValue ? filter.IncludeWeekends == null || !filter.IncludeWeekends.Value ? DateTimeHelper.DateDiffExcludingWeekends(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(mainInstance.start_date.Value, DateTimeKind.Utc), "UTC", timeZone), TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(mainInstance.end_date.Value, DateTimeKind.Utc), "UTC", timeZone)) : (mainInstance.end_date.Value - mainInstance.start_date.Value).TotalMinutes : (double?)null;
            // Worker ids are grouped by step_type string: service tasks, signal catch/throw
            // events, error end events, the six gateway kinds, and sub-process kinds.
            row.suspended_service_tasks = workerInstances.Where(w => w.step_type == "serviceTask").Select(a => a.worker_id);
            row.suspended_signal_events = workerInstances.Where(w => w.step_type == "catchEvent" || w.step_type == "throwEvent").Select(a => a.worker_id);
            row.suspended_error_events = workerInstances.Where(w => w.step_type == "endEvent" && w.step_sub_type == "error").Select(a => a.worker_id);
            row.suspended_gateways = workerInstances.Where(w => w.step_type == "para-con" || w.step_type == "para-div" || w.step_type == "excl-con" || w.step_type == "excl-div" || w.step_type == "incl-con" || w.step_type == "incl-div").Select(a => a.worker_id);
            row.suspended_sub_processes = workerInstances.Where(w => w.step_type == "eventSubProcess" || w.step_type == "inlineSubProcess" || w.step_type == "callActivity").Select(a => a.worker_id);
            // Counts the workers that are waiting or running.
            row.suspended_tasks_count = workerInstances.Where(w => w.status == (int)RoutingInstanceStatus.WAITING || w.status == (int)RoutingInstanceStatus.RUNNING).Count();

            Expression<Func<cf_bp_worker_instances, bool>> wiExpr = (wi) => wi.status != RoutingInstanceStatus.TERMINATING && wi.status != RoutingInstanceStatus.SUSPENDED &&
                                wi.status != RoutingInstanceStatus.TERMINATED;
            // Top-level workers at an end event that are not terminating, suspended or terminated.
            row.finished_work_instances = mainInstance.cf_bp_worker_instances.AsQueryable().Where(wiExpr).Where(wi => wi.parent_instance_id == null)
                                .Select((wi) => ConvertToWorkerInstanceView(wi, timeZone)).Where((w) => w.step_type == "endEvent");
            // A row counts as archived when either its submission data or its stats were removed.
            row.is_archived = mainInstance.submission_data_removed || mainInstance.stats_removed;
            return row;
        }

        /// <summary>
        /// Runs one existence query per call against bp_instance_error.
        /// </summary>
        private bool InstanceHasError(int bp_instance_id)
        {
            Expression<Func<bp_instance_error, bool>> where = (ie) => ie.bp_instance_id == bp_instance_id;

            return _WebApiContext.AppContext.GetPersistenceContext().bp_instance_error.Any(where);
        }

        /// <summary>
        /// Builds the view of one worker at its current step. The resume record for that step
        /// supplies the resume id, step name, form name and approvers when it exists.
        /// </summary>
        public WorkerInstanceViewForInstanceTable ConvertToWorkerInstanceView(cf_bp_worker_instances workerInstance, string timeZone)
        {
            var row = new WorkerInstanceViewForInstanceTable();
            row.worker_id = workerInstance.instance_id;
            var wir = workerInstance.cf_bp_worker_instnc_to_resume.FirstOrDefault(r => r.step_id == workerInstance.current_step_id);
            row.resume_id = wir?.resume_id;
            if (row.resume_id != null)
            {
                row.step_name = wir.step_name;
            }
            else
            {
                // Without a resume record, the step name is used. A deleted step (is_deleted == 1)
                // is wrapped in the deleted-name format string.
                row.step_name = (workerInstance.cf_bp_steps.is_deleted == 1 ? string.Format(FormsResource.Properties.Resources.STR_DELETED_STEP_NAME_FORMAT, workerInstance.cf_bp_steps.name) : workerInstance.cf_bp_steps.name);
            }
            row.step_type = workerInstance.cf_bp_steps.step_type;
            row.step_sub_type = workerInstance.cf_bp_steps.step_sub_type;
            row.milestone_name = workerInstance.cf_bp_steps.cf_bp_milestones.name;
            // A form name is only set for user tasks that have a resume record.
            if (workerInstance.cf_bp_steps.step_type == "userTask" && wir != null)
            {
                row.form_name = wir.form_name;
            }
            row.status = (int)workerInstance.status;
            // The step start date comes from the first history entry for the current step,
            // converted to timeZone in the same format as the row dates.
            if (workerInstance.cf_bp_worker_instance_history.Where(h => h.step_id == workerInstance.cf_bp_steps.step_id).Any())
            {
                DateTime? startDateUtc = workerInstance.cf_bp_worker_instance_history.FirstOrDefault(h => h.step_id == workerInstance.cf_bp_steps.step_id).start_date;
                if (startDateUtc != null)
                {
                    row.step_start_date = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(startDateUtc.Value, DateTimeKind.Utc), "UTC", timeZone).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff");
                }
            }
            // Approvers are only listed for waiting workers whose resume record has a resume id.
            if (workerInstance.status == RoutingInstanceStatus.WAITING && wir != null && wir.resume_id != null)
            {
                row.approver_list = GetApproverList(wir);
            }

            workerInstance.update_date = workerInstance.update_date;

            workerInstance.updated_by_snapshot = workerInstance.updated_by_snapshot;

            return row;
        }

        /// <summary>
        /// Gets approvers or task owner for an instance, as well as any unapproved team members.
        /// </summary>
        /// <returns>Collection of strings of approvers. Null for no approvers or task owner.</returns>
        public List<string> GetApproverList(cf_bp_worker_instnc_to_resume resume)
        {
            // When a task owner is set, the result is just the owner's display name. Otherwise
            // each approver is a user display name or a team name, with deleted teams wrapped in
            // the deleted-name format. No approvers gives an empty list.
            if (resume.task_owner_snapshot == null)
            {
                var approvers = resume.cf_bp_instance_approvers
                    .Select(a => a.cf_user_snapshot != null ? a.cf_user_snapshot.GetDisplayName()
                    : a.team.is_deleted ? string.Format(FormsResource.Properties.Resources.STR_DELETED_STEP_NAME_FORMAT, a.team.name) : a.team.name);

                return approvers.ToList();
            }

            return new List<string> { resume.task_owner_snapshot.GetDisplayName() };
        }

        /// <summary>
        /// Replaces the built-in user's database name in the title with that user's string form. An
        /// unknown user id, or one without a database name, returns the title unchanged. A null
        /// title only throws when a replacement is attempted.
        /// </summary>
        public string ParseTitle(int user_id, string title)
        {
            BuiltInUsers replacerUser = BuiltInUsers.GetBuiltInUser(user_id);
            if (replacerUser != null && replacerUser.dbName != null)
            {
                return title.Replace(replacerUser.dbName, replacerUser.ToString());
            }
            return title;
        }
    }
}
