/*
 * Serves business-process records to the Web API. It builds a LINQ filter from the caller's access
 * right, category, name, volume and time settings. It runs that filter through a query object with
 * sorting and paging, then turns each entity or view into a data contract whose unrequested fields
 * are blanked by a field selector. Building the filter fills the role lists and the favourite list
 * kept on the instance, and the later conversion and sort steps read them, so calls on one
 * instance depend on that order. Update applies each supplied change separately, commits, then may
 * queue an attachment migration and set or remove a start-timer trigger. Delete removes the
 * processes and their timer triggers in the request and leaves instance, draft, file and
 * attachment cleanup to a new thread that opens its own database contexts.
 */
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.Api.DataContract;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.Api.DataContract.ProcessImport;
using QuaraZo.Routing;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.EntityModels.QueryObjects.Views;
using AttachmentMigrationStatus = QuaraZo.EntityModels.VolumeMigrationStatus;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Web;
using System.Web.Http.Routing;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Holds per-instance query state: the parsed query parameters, the role-based id lists and
    /// favourite list filled while building filters, and default notification templates reused
    /// across list items. GetFilterCriteria writes several of these fields and the converters and
    /// sort keys read them, so results of one call carry into the next on the same instance.
    /// </summary>
    public class BusinessProcessServices : ApiQueryServices
    {
        /// <summary>
        /// Parsed request options: field lists, modes, access right, activation and offline
        /// filters, and preloading. Every constructor except the parameterless one sets it, and
        /// most methods read it without a null check.
        /// </summary>
        private IBusinessProcessQueryParameters _BusinessProcessQueryParameters;
        /// <summary>
        /// Created on first use in Update or Delete and kept for later calls on the same instance.
        /// </summary>
        private FormsModel.SharedContracts.Base.IAutoTriggerServiceProxy _AutoTriggerServiceProxy;
        private BusinessProcessQueryObject _BusinessProcessQueryObject;
        /// <summary>
        /// The normal process sub-service. The least-visibility one below is built only when the
        /// parameters carry a separate least-visibility parameter set, and it serves BPs the user
        /// can see only through the limited-submitter role.
        /// </summary>
        private ProcessServices _ProcessServices;
        private ProcessServices _ProcessServicesOfLeastVisibility;
        /// <summary>
        /// Built lazily from the web API context by the converters and then reused, so later calls
        /// keep the context passed on the first call.
        /// </summary>
        private UserServices _UserServices;

        private IFieldsSelector _fieldSelector;
        /// <summary>
        /// Lazily points the field selector at the query parameters. It stays null while no
        /// parameters are set, so ConvertToDataContract and GetCounts need an instance built with
        /// parameters.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _BusinessProcessQueryParameters != null)
                {
                    _fieldSelector = _BusinessProcessQueryParameters;
                }
                return _fieldSelector;
            }
        }

        /// <summary>
        /// Category parsed by GetFilterCriteria on each call; the value -1 marks that no category
        /// filter applies.
        /// </summary>
        private BusinessProcessCategory _BusinessProcessCategory;
        /// <summary>
        /// Field names requested for GetCounts, parsed by the counts constructor; GetCounts passes
        /// this array to IsSelected to pick which counters to compute.
        /// </summary>
        public string[] _BPCountsFieldArrayToPopulate { get; set; }

        private List<int> _BPCanBeViewed;
        /// <summary>
        /// Ids of BPs on which the user holds the submitter or viewer role, set as a side effect of
        /// GetFilterCriteria. The list loop in Get compares it with
        /// BPCanBeViewedUnderLeastVisibility, so both must be filled by the filter call before rows
        /// are converted.
        /// </summary>
        public List<int> BPCanBeViewed
        {
            get
            {
                return _BPCanBeViewed;
            }
            set
            {
                _BPCanBeViewed = value;
            }
        }

        private List<int> _BPCanBeViewedWithLeastVisibilty;
        /// <summary>
        /// Ids of BPs on which the user holds the limited-submitter role. Filled only in the filter
        /// branch for access rights other than Submitter and Viewer, and only when BPCanBeViewed is
        /// not null.
        /// </summary>
        public List<int> BPCanBeViewedUnderLeastVisibility
        {
            get
            {
                return _BPCanBeViewedWithLeastVisibilty;
            }
            set
            {
                _BPCanBeViewedWithLeastVisibilty = value;
            }
        }

        /// <summary>
        /// Favourite BP ids for the current user. Loaded by the favourite sort path, the favourite
        /// category filters or ConvertToDataContractBase, then reused, because the favourite sort
        /// keys and filters capture this field inside their expressions.
        /// </summary>
        private List<int> _FavoriteBPList { get; set; }
        /// <summary>
        /// Ids parsed from the bp_list argument of the list Get.
        /// </summary>
        private List<int> _SelectedBPList { get; set; }
        /// <summary>
        /// Components to preload, copied from the query parameters by InitialziePreLoadingMode and
        /// passed to each list or key query.
        /// </summary>
        private BusinessProcessPreLoadingComponents _BPPreLoadingMode;

        private static object _answersConfigSynclock = new object();

        /// <summary>
        /// Default templates built once per instance from the option repository when a BP has no
        /// template of its own, then shared by reference among all data contracts this instance
        /// produces.
        /// </summary>
        private TerminalNotification _TerminalNotificationCache { get; set; }
        private SuspendNotification _SuspendNotificationCache { get; set; }
        public BusinessProcessServices()
        {
            // Every other constructor chains here, so the query object is always set.
            _BusinessProcessQueryObject = new BusinessProcessQueryObject();
        }

        public BusinessProcessServices(string bpCountsFields, string accessRight) : this()
        {
            // Sets up only what GetCounts needs: the access-right parameters and the parsed counts
            // field list. It does not build the process sub-services or copy the preloading mode,
            // so conversion on such an instance leaves ProcessList unset.
            _BusinessProcessQueryParameters = new BusinessProcessQueryParameters(accessRight);
            _BPCountsFieldArrayToPopulate = (_BusinessProcessQueryParameters as IFieldsSelector).GetFieldsRequested(bpCountsFields);
        }
        /// <summary>
        /// Constructor for passing query parameters directly
        /// </summary>
        public BusinessProcessServices(IBusinessProcessQueryParameters queryParameters) : this()
        {
            _BusinessProcessQueryParameters = queryParameters;

            // Both setup steps read _BusinessProcessQueryParameters, so it must be assigned first;
            // InitialziePreLoadingMode reads it without a null check.
            IntializeSubServices();
            InitialziePreLoadingMode();
        }
        public BusinessProcessServices(string bp_fields, string processMode, string process_fields, string subProcess_fields, string routingObjectMode, string step_fields, string transition_fields, string attributeMode, string attribute_fields, string formMode, string form_fields, string fieldMode, string field_fields, string fieldRuleMode, string instanceSummaryMode, string totalCountMode, string accessRight, string isActivated, string variableMode, string variable_fields, string stageMode, string stage_fields, string laneMode, string lane_fields, string nonExecutableMode, string non_executable_fields, string offline = "all", string bp_list = "all", string attributesGroups = "hide")
            : this()
        {
            // Packs the per-component field lists and modes into one parameters object; its
            // settings then drive filters, field selection and preloading for every later call on
            // this instance.
            _BusinessProcessQueryParameters = new BusinessProcessQueryParameters(bp_fields, processMode, process_fields, subProcess_fields, routingObjectMode, step_fields, transition_fields, attributeMode, attribute_fields, formMode, form_fields, fieldMode, field_fields, fieldRuleMode, instanceSummaryMode, totalCountMode, accessRight, isActivated, variableMode, variable_fields, stageMode, stage_fields, laneMode, lane_fields, nonExecutableMode, non_executable_fields, offline);

            IntializeSubServices();
            InitialziePreLoadingMode();
        }

        protected void IntializeSubServices()
        {
            // Does nothing when no parameters are set. The least-visibility service is left null
            // when its parameter set is missing, and ConvertToDataContractBase checks for that
            // before use.
            if (_BusinessProcessQueryParameters != null)
            {
                _ProcessServices = new ProcessServices(_BusinessProcessQueryParameters.ProcessQueryParameters);
                if (_BusinessProcessQueryParameters.ProcessQueryParametersOfLeastVisibility != null)
                {
                    _ProcessServicesOfLeastVisibility = new ProcessServices(_BusinessProcessQueryParameters.ProcessQueryParametersOfLeastVisibility);
                }
            }
        }
        protected void InitialziePreLoadingMode()
        {
            _BPPreLoadingMode = _BusinessProcessQueryParameters.PreLoadingComponents;
        }
        /// <summary>
        /// Loads one BP view by id under the same access filter used for lists, with
        /// getPublicBPWithoutSubmitterRight set to true so a published, trigger-public BP with a
        /// trigger form is found even without submitter rights. byPass is handed through to the
        /// role lookup.
        /// </summary>
        public virtual BusinessProcessDC Get(IWebApiContext webApiContext, int bpId, bool byPass = false)
        {
            IEntityContext appContext = webApiContext.AppContext;
            bool isReportingAccess = _BusinessProcessQueryParameters.BPSecurityLevel == BPAccessRight.ReportingAccess;
            Expression<Func<cf_business_processes, bool>> filterCriteria = GetFilterCriteria(webApiContext, null, null, -1, webApiContext.CurrentLogonUserStub, null, true, byPass);

            cf_business_process_view businessProcessView = _BusinessProcessQueryObject.DoViewQueryByKey(bpId, _BPPreLoadingMode, filterCriteria, appContext);
            // A null view means the id does not exist or the filter hid it; both surface as
            // RoleInsufficientRight, so a caller cannot tell them apart. Under reporting access a
            // view without its BP row is treated the same way.
            if (businessProcessView == null || (isReportingAccess && businessProcessView.BusinessProcess == null))
            {
                throw LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.RoleInsufficientRight);
            }
            // Starts from the server time zone and the default instance title; a global root
            // process (is_global 1) overrides both with its own time-zone setting and customised
            // title, even when those values are null.
            var timeZone = cf_options.RetrieveServerTimeZone(appContext);
            var instanceName = FormsResource.Properties.NoTranslate.STR_INSTANCE_DEFAULT_TITLE;
            var rootProcess = businessProcessView.BusinessProcess.cf_bp_processes.FirstOrDefault(d => d.is_global == (byte)1);
            if (rootProcess != null)
            {
                timeZone = rootProcess.tz_setting;
                instanceName = rootProcess.customized_title;
            }
            // The reporting-access flag is passed as underLeastVisibility, so reporting-access
            // reads use the least-visibility process service and skip instance counts.
            return ConvertToDataContract(businessProcessView, webApiContext.CurrentLogonUserStub, webApiContext, webApiContext.UrlHelper, isReportingAccess, timeZone, instanceName);
        }
        /// <summary>
        /// List endpoint. It builds the filter (which also fills the role lists), optionally
        /// narrows it to an explicit id list, queries one page, converts each row, and optionally
        /// adds the unpaged total computed with the same filter.
        /// </summary>
        public virtual BusinessProcessDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, string sort, string bpCategory, string filterByName, int filterByVolume, string lastQueryTime, string bp_list, string attributes_groups, string thenBy = null, bool idAndNameOnly = false, bool isReportingAccess = false)
        {
            IEntityContext appContext = webApiContext.AppContext;
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;

            BusinessProcessDCListResponse returnResponse = new BusinessProcessDCListResponse();
            Expression<Func<cf_business_processes, bool>> filterCriteria = GetFilterCriteria(webApiContext, bpCategory, filterByName, filterByVolume, currentLogonUser, lastQueryTime, isReportingAccess: isReportingAccess);

            #region process special sorting option
            // The favourite sort keys read _FavoriteBPList inside their expressions, so the list
            // must be loaded before GetListQuery builds them. The same holds when favourites are
            // only the secondary sort.
            if (sort == "isFavorite_asc" || sort == "isFavorite_des" || sort == "favorites"
                || thenBy == "isFavorite_asc" || thenBy == "isFavorite_des" || thenBy == "favorites")
            {
                _FavoriteBPList = webApiContext.BusinessProcessRepository.GetFavList(currentLogonUser.SID);
            }
            #endregion

            // The value "all" means no id restriction, and null or empty is rejected. Otherwise
            // the comma list goes through int.Parse, so a non-numeric entry throws. For example,
            // "4,9,12" limits the query to those three ids and sets the page size to 3.
            if (bp_list != "all")
            {
                if (string.IsNullOrEmpty(bp_list))
                {
                    throw LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.InvalidBPIdList);
                }
                _SelectedBPList = bp_list.Split(',').Select(i => int.Parse(i)).ToList();
                if (_SelectedBPList.Any())
                {
                    filterCriteria = filterCriteria.And(bp => _SelectedBPList.Contains(bp.bp_id));
                    recordQueriedCount = _SelectedBPList.Count();
                }
            }

            var dbRequests = GetListQuery(filterCriteria, appContext, recordQueriedCount, recordSkippedCount, sort, thenBy);

            BusinessProcessDCList BPListDC = new BusinessProcessDCList();

            // A row counts as least-visibility when it is visible only through the
            // limited-submitter list. For example, BPCanBeViewed [1,2] and a least-visibility list
            // [2,3] mark only id 3. When either list is null, every row is treated as normally
            // visible.
            foreach (var businessProcess in dbRequests.ToList())
            {
                var underLeastVisibility = false;
                if (BPCanBeViewed != null && BPCanBeViewedUnderLeastVisibility != null)
                {
                    var id = businessProcess.bp_id;
                    if (!BPCanBeViewed.Contains(id) && BPCanBeViewedUnderLeastVisibility.Contains(id))
                    {
                        underLeastVisibility = true;
                    }
                }
                // idAndNameOnly skips the converter and the field selector and returns only the id
                // and name.
                if (idAndNameOnly)
                {
                    BPListDC.Add(new BusinessProcessDC(new BusinessProcessDCBase() { Id = businessProcess.bp_id, Name = businessProcess.name }));
                }
                else
                {
                    // List items get an empty time zone and instance name, unlike the single-item
                    // Get, which fills both from the root process.
                    BPListDC.Add(new BusinessProcessDC(ConvertToDataContractBase(businessProcess, currentLogonUser, webApiContext, webApiContext.UrlHelper, underLeastVisibility, "", "")));
                }
            }
            returnResponse.BusinessProcessDCList = BPListDC;

            // The total reuses filterCriteria, including any bp_list narrowing, but ignores
            // paging.
            if (_BusinessProcessQueryParameters.TotalCountPopulationMode == TotalCountListingMode.Show)
            {
                returnResponse.TotalCount = _BusinessProcessQueryObject.DoQueryForCounts(filterCriteria, appContext);
            }
            return returnResponse;
        }

        /// <summary>
        /// Maps a sort token to a key selector and a direction over cf_business_processes. Unknown,
        /// null or empty tokens fall back to date_updated descending, the same as "date_des".
        /// </summary>
        public virtual IQuerySortParameter GetSortingMode(string sortingStr)
        {
            switch (sortingStr)
            {

                case "date_des":
                    return new QuerySortParameter<cf_business_processes, DateTime?>() { SortKey = (bp) => bp.date_updated, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };
                case "date_asc":
                    return new QuerySortParameter<cf_business_processes, DateTime?>() { SortKey = (bp) => bp.date_updated, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Ascending };
                case "datecr_des":
                    return new QuerySortParameter<cf_business_processes, DateTime?>() { SortKey = (bp) => bp.date_created, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };
                case "datecr_asc":
                    return new QuerySortParameter<cf_business_processes, DateTime?>() { SortKey = (bp) => bp.date_created, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Ascending };
                case "name_des":
                    return new QuerySortParameter<cf_business_processes, string>() { SortKey = (bp) => bp.name, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };
                case "name_asc":
                    return new QuerySortParameter<cf_business_processes, string>() { SortKey = (bp) => bp.name, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Ascending };
                case "published_des":
                    // Sorts on the text form of the published test, so published and unpublished
                    // BPs form two groups ordered by those two strings.
                    return new QuerySortParameter<cf_business_processes, string>() { SortKey = (bp) => (bp.is_activated == (byte)BusinessProcessActivationStatus.Published).ToString(), SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };
                case "published_asc":
                    return new QuerySortParameter<cf_business_processes, string>() { SortKey = (bp) => (bp.is_activated == (byte)BusinessProcessActivationStatus.Published).ToString(), SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Ascending };
                case "lastint_des":
                    // Orders by the start date of the most recent main instance across all of the
                    // BP's processes.
                    return new QuerySortParameter<cf_business_processes, DateTime?>() { SortKey = (r) => r.cf_bp_processes.SelectMany(bp => bp.cf_bp_main_instances).OrderByDescending(mi => mi.start_date).FirstOrDefault().start_date, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };
                case "isFavorite_asc":
                    // These keys read _FavoriteBPList when the expression is evaluated, so it must
                    // already be loaded when the query runs.
                    return new QuerySortParameter<cf_business_processes, string>() { SortKey = (bp) => _FavoriteBPList.Contains(bp.bp_id).ToString(), SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Ascending };
                case "isFavorite_des":
                    return new QuerySortParameter<cf_business_processes, string>() { SortKey = (bp) => _FavoriteBPList.Contains(bp.bp_id).ToString(), SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };
                case "favorites":
                    return new QuerySortParameter<cf_business_processes, bool>() { SortKey = (bp) => _FavoriteBPList.Contains(bp.bp_id), SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };

                case "status_asc":
                    // Status 0 maps to int.MaxValue, so BPs with status 0 sort after every other
                    // status when ascending and before them when descending. For example, statuses
                    // 2, 0, 1 ascending give 1, 2, 0.
                    return new QuerySortParameter<cf_business_processes, int>() { SortKey = (bp) => bp.attachment_migration_status == 0 ? int.MaxValue : (int)bp.attachment_migration_status, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Ascending };
                case "status_des":
                    return new QuerySortParameter<cf_business_processes, int>() { SortKey = (bp) => bp.attachment_migration_status == 0 ? int.MaxValue : (int)bp.attachment_migration_status, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };

                default:
                    return new QuerySortParameter<cf_business_processes, DateTime?>() { SortKey = (bp) => bp.date_updated, SortDirection = QuaraZo.EntityModels.QueryObjects.SortDirection.Descending };
            }
        }


        /// <summary>
        /// Sort descriptors differ by key type (string, bool, int, DateTime?), so they are held as
        /// dynamic and their SortKey and SortDirection are passed to DoQuery without a shared
        /// static type. Three levels are sent: the primary sort, a secondary sort, and date_updated
        /// descending as the last tie-breaker.
        /// </summary>
        private IEnumerable<cf_business_processes> GetListQuery(Expression<Func<cf_business_processes, bool>> where, IEntityContext appContext, int recordQueriedCount, int recordSkippedCount, string sortby, string thenby)
        {
            dynamic sort = GetSortingMode(sortby);
            dynamic thenBy = GetSortingMode(string.IsNullOrEmpty(sortby) ? sortby : thenby);
            dynamic defaultSort = GetSortingMode("date_des");
            return _BusinessProcessQueryObject.DoQuery(where,
                sort.SortKey,
                sort.SortDirection,
                thenBy.SortKey,
                thenBy.SortDirection,
                defaultSort.SortKey,
                defaultSort.SortDirection,
                recordQueriedCount,
                recordSkippedCount,
                _BPPreLoadingMode,
                appContext);
        }

        /// <summary>
        /// Builds the access and listing filter by And-ing conditions onto an always-true start.
        /// Settings and role conditions come first, then time and category, then the
        /// reporting-access Or, and last the volume and tenant/name conditions, so the Or widens
        /// only what precedes it. As side effects it overwrites _BusinessProcessCategory and
        /// BPCanBeViewed, and may set BPCanBeViewedUnderLeastVisibility and _FavoriteBPList.
        /// </summary>
        public virtual Expression<Func<cf_business_processes, bool>> GetFilterCriteria(IWebApiContext webApiContext, string bpCategory, string filterByName, int filterByVolume, LfFormsUser currentLogonUser, string lastQueryTime, bool getPublicBPWithoutSubmitterRight = false, bool byPass = false, bool isReportingAccess = false)
        {
            // Tenant, SID and user-id checks below all need the user, so a null user fails here
            // instead of inside the expression.
            if (currentLogonUser == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }
            // A null name becomes empty, so the final Contains test keeps every name.
            if (filterByName == null)
            {
                filterByName = "";
            }
            // Parsing ignores case, so "favorite" and "FAVORITE" read the same. A null, empty or
            // unknown value leaves the sentinel -1, which turns off all the category conditions
            // below.
            if (!Enum.TryParse<BusinessProcessCategory>(bpCategory, true, out _BusinessProcessCategory))
            {
                _BusinessProcessCategory = (BusinessProcessCategory)(-1);
            }

            Expression<Func<cf_business_processes, bool>> defaultCriterialForGettingBPs = (bp) => true;
            #region add filtering based on settings
            // Activation condition from the request setting; any value other than these two filter
            // choices adds nothing.
            if (_BusinessProcessQueryParameters.BPIsActivatedFilter == BPIsActivatedFilter.OnlyActivated)
            {
                defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => bp.is_activated == (byte)BusinessProcessActivationStatus.Published);
            }
            else if (_BusinessProcessQueryParameters.BPIsActivatedFilter == BPIsActivatedFilter.OnlyInActivated)
            {
                defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => bp.is_activated == (byte)BusinessProcessActivationStatus.Unpublished);
            }
            // Online keeps a BP when its first non-deleted global process has a non-deleted
            // message start event marked auto_offline; Offline keeps the rest. Other settings add
            // no condition.
            if (_BusinessProcessQueryParameters.BPOfflineFilter == BPOfflineFilter.Online)
            {
                defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => bp.cf_bp_processes.FirstOrDefault(p => p.is_global == 1 && p.is_deleted == 0).cf_bp_steps.Any(s => s.is_deleted == 0 && s.step_type == "startEvent" && s.step_sub_type == "message" && s.auto_offline == 1));
            }
            else if (_BusinessProcessQueryParameters.BPOfflineFilter == BPOfflineFilter.Offline)
            {
                defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => !bp.cf_bp_processes.FirstOrDefault(p => p.is_global == 1 && p.is_deleted == 0).cf_bp_steps.Any(s => s.is_deleted == 0 && s.step_type == "startEvent" && s.step_sub_type == "message" && s.auto_offline == 1));
            }
            // Which role list is fetched depends on the access right: the submitter role for
            // Submitter, the viewer role for every other level.
            if (_BusinessProcessQueryParameters.BPSecurityLevel == BPAccessRight.Submitter)
            {
                BPCanBeViewed = LfFormsRolesServices.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.ROLE_SUBMITTER, byPass);
            }
            else
            {
                BPCanBeViewed = LfFormsRolesServices.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.ROLE_VIEWER, byPass);
            }
            // For Submitter and Viewer the BP must be in the role list; a null list adds no role
            // condition at all.
            if (_BusinessProcessQueryParameters.BPSecurityLevel == BPAccessRight.Submitter || _BusinessProcessQueryParameters.BPSecurityLevel == BPAccessRight.Viewer)
            {
                if (BPCanBeViewed != null)
                {
                    defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => BPCanBeViewed.Contains(bp.bp_id));
                }
            }
            else
            {
                if (BPCanBeViewed != null)
                {
                    // For other access rights a BP is visible when it is in the viewer list, or
                    // when it is activated and either has a global process with the
                    // limited-submitter role, or public-trigger access was asked for and it is
                    // trigger-public with a trigger form on a global process. Reporting access
                    // fills the limited list but adds no condition here.
                    BPCanBeViewedUnderLeastVisibility = LfFormsRolesServices.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.ROLE_LIMITED_SUBMITTER, false);
                    if (_BusinessProcessQueryParameters.BPSecurityLevel != BPAccessRight.ReportingAccess)
                    {
                        defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => BPCanBeViewed.Contains(bp.bp_id)
                            || (bp.is_activated == 1
                            && ((bp.cf_bp_processes.Any(b => b.is_global == (int)FormsYesNoChoice.Yes) && BPCanBeViewedUnderLeastVisibility.Contains(bp.bp_id))
                                || (getPublicBPWithoutSubmitterRight && bp.is_triggerpublic == (int)FormsYesNoChoice.Yes && bp.cf_bp_processes.Any(b => b.is_global == 1 && b.cf_forms.Any(f => f.is_triggerform == 1))))));
                    }
                }
            }
            #endregion
            #region define filter criteria based on options chosen
            if (!string.IsNullOrEmpty(lastQueryTime))
            {
                // DateTime.Parse throws on an unparsable value. Only BPs created before this
                // moment that were never updated or were updated before it pass, so BPs created or
                // changed at or after it drop out.
                DateTime lastQueryDateTime = DateTime.Parse(lastQueryTime);
                defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => bp.date_created < lastQueryDateTime && (bp.date_updated == null || bp.date_updated < lastQueryDateTime));
            }
            // Category flags combine: a value carrying both PUBLISHED and FAVORITE applies both
            // conditions.
            if ((int)_BusinessProcessCategory != (-1))
            {
                if (_BusinessProcessCategory.HasFlag(BusinessProcessCategory.PUBLISHED))
                {
                    defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => bp.is_activated == (byte)BusinessProcessActivationStatus.Published);
                }
                if (_BusinessProcessCategory.HasFlag(BusinessProcessCategory.FAVORITE))
                {
                    // FAVORITE always reloads the favourite list, while NON_FAVORITE reuses one
                    // already loaded. Either way the list lands in _FavoriteBPList, which the sort
                    // keys and IsFavorite also read.
                    _FavoriteBPList = webApiContext.BusinessProcessRepository.GetFavList(currentLogonUser.SID);
                    defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(r => _FavoriteBPList.Contains(r.bp_id));
                }
                if (_BusinessProcessCategory.HasFlag(BusinessProcessCategory.NON_FAVORITE))
                {
                    _FavoriteBPList = _FavoriteBPList ?? webApiContext.BusinessProcessRepository.GetFavList(currentLogonUser.SID);
                    defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(r => !_FavoriteBPList.Contains(r.bp_id));
                }
                if (_BusinessProcessCategory.HasFlag(BusinessProcessCategory.SUPPORT_MULTIPLE_START))
                {
                    // SUPPORT_MULTIPLE_START keeps BPs whose first global process has a start
                    // event that is neither deleted nor inactive and has sub-type none or message.
                    defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(r => r.cf_bp_processes.FirstOrDefault(b => b.is_global == 1).cf_bp_steps.Any(s => s.is_deleted != 1 && s.is_inactive != 1 && s.step_type == "startEvent" && (s.step_sub_type == "none" || s.step_sub_type == "message")));
                }
            }
            // Reporting access adds BPs reachable through a view profile, a static report or a
            // dashboard, by a direct grant (type 0, matched on user id or SID), a group grant
            // (type 1, matched on the user's group ids or SIDs) or, for static reports, by being
            // the creator. It is an Or on the criteria built so far, so the volume and tenant
            // conditions added afterwards still apply.
            if (isReportingAccess)
            {
                // Group ids and SIDs are read once here and captured as lists in the expression.
                var groupIds = LfFormsRoles.Current.GetAllGroupIds(webApiContext.AppContext);
                var groupSids = LfFormsRoles.Current.GetAllGroupSids(webApiContext.AppContext);

                defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.Or(bp =>
                    bp.cf_view_profile_by_bp.Any(r =>
                        r.cf_view_security.Any(s =>
                            s.type == 0 && s.user_group_id == currentLogonUser.UserId ||
                            (s.type == 1 && groupIds.Contains(s.user_group_id))
                        )
                    )
                    || bp.static_report_process_mapping.Any(r =>
                        r.cf_bp_static_reports.created_by_sid == currentLogonUser.SID
                        || r.cf_bp_static_reports.static_report_security.Any(s =>
                            s.type == 0 && s.user_group_sid == currentLogonUser.SID ||
                            (s.type == 1 && groupSids.Contains(s.user_group_sid))
                        )
                    )
                    || bp.dashboard.Any(d =>
                        d.dashboard_security.Any(ds =>
                            ds.type == 0 && ds.user_group_id == currentLogonUser.UserId ||
                            (ds.type == 1 && groupIds.Contains(ds.user_group_id))
                        )
                    )
                );
            }
            #endregion
            #region define filter criteria based on volume
            // -1 means any volume, 0 means BPs with no volume, and any other value keeps only that
            // volume id.
            if (filterByVolume != -1)
            {
                if (filterByVolume == 0)
                {
                    defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(r => r.volume_id == null);
                }
                else
                {
                    defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(r => r.volume_id == filterByVolume);
                }
            }
            #endregion
            #region define filter criteria based on name and non deleted process
            // Always applied last: the user's tenant, not deleted, not archived, and a name
            // containing the filter text.
            defaultCriterialForGettingBPs = defaultCriterialForGettingBPs.And(bp => bp.tenant_id == currentLogonUser.TenantId && bp.is_deleted != 1 && bp.is_archived == 0 && bp.name.Contains(filterByName));
            #endregion

            return defaultCriterialForGettingBPs;
        }

        /// <summary>
        /// Converts a plain entity into a full contract holding only the fields the selector
        /// requests. Unrequested string fields get FormsWebApiConstants.EmptyPropertyStr and
        /// unrequested value fields stay unset; Update treats that same marker as "not supplied".
        /// Returns null for a null entity.
        /// </summary>
        public virtual BusinessProcessDC ConvertToDataContract(cf_business_processes businessProcess, IWebApiContext webApiContext)
        {
            if (businessProcess == null)
            {
                return null;
            }
            BusinessProcessDC businessProcessDC = new BusinessProcessDC();
            if (_UserServices == null)
            {
                // _UserServices is created on first use with this call's context and kept for
                // later conversions.
                _UserServices = new UserServices(webApiContext);
            }
            businessProcessDC.Name = _FieldSelector.IsSelected(() => businessProcessDC.Name) ? businessProcess.name : FormsWebApiConstants.EmptyPropertyStr;
            businessProcessDC.FriendlyName = _FieldSelector.IsSelected(() => businessProcessDC.FriendlyName) ? businessProcess.friendly_bp_id_col : FormsWebApiConstants.EmptyPropertyStr;
            businessProcessDC.Description = _FieldSelector.IsSelected(() => businessProcessDC.Description) ? businessProcess.description : FormsWebApiConstants.EmptyPropertyStr;
            if (_FieldSelector.IsSelected(() => businessProcessDC.AnswersActiveOptionsForProcess))
            {
                businessProcessDC.AnswersActiveOptionsForProcess = businessProcess.faq_options;
            }
            // An empty faq_group_name is reported as the empty-property marker, the same as when
            // the field is not requested.
            businessProcessDC.AnswersGroupNameForProcess = _FieldSelector.IsSelected(() => businessProcessDC.AnswersGroupNameForProcess) ? businessProcess.faq_group_name == "" ? FormsWebApiConstants.EmptyPropertyStr : businessProcess.faq_group_name : FormsWebApiConstants.EmptyPropertyStr;
            if (_FieldSelector.IsSelected(() => businessProcessDC.AnswersGroupIdForProcess))
            {
                businessProcessDC.AnswersGroupIdForProcess = businessProcess.faq_group_id;
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.Creator) && businessProcess.creator_snapshot != null)
            {
                businessProcessDC.Creator = _UserServices.ConvertToDataContract(businessProcess.creator_snapshot);
            }
            // This converter always sets the start URL to the marker; only
            // ConvertToDataContractBase builds a real URL.
            businessProcessDC.AbsoluteUrlToStartBP = FormsWebApiConstants.EmptyPropertyStr;
            businessProcessDC.UpdateOption = _FieldSelector.IsSelected(() => businessProcessDC.UpdateOption) ? GetUpdateOptionString(businessProcess.update_option) : FormsWebApiConstants.EmptyPropertyStr;
            if (_FieldSelector.IsSelected(() => businessProcessDC.PublishedBy))
            {
                // When there is no status updater snapshot, PublishedBy falls back to the first
                // snapshot of the anonymous user.
                businessProcessDC.PublishedBy = _UserServices.ConvertToDataContract(businessProcess.status_updater_snapshot ?? webApiContext.UserRepository.GetAnonymousUser().cf_user_snapshot.FirstOrDefault());
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.UpdatedBy) && businessProcess.updater_snapshot != null)
            {
                businessProcessDC.UpdatedBy = _UserServices.ConvertToDataContract(businessProcess.updater_snapshot);
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.Id))
            {
                businessProcessDC.Id = businessProcess.bp_id;
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.UTCDateCreated))
            {
                // A missing creation date becomes DateTime.MaxValue marked as UTC rather than
                // null.
                businessProcessDC.UTCDateCreated = (businessProcess.date_created ?? DateTime.MaxValue).SpecifyUTC();
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.IsActivated))
            {
                businessProcessDC.IsActivated = (businessProcess.is_activated == (int)BusinessProcessActivationStatus.Published);
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.IsTerminalNotificationEnabled))
            {
                businessProcessDC.IsTerminalNotificationEnabled = businessProcess.is_terminal_notification_enabled == (byte)FormsYesNoChoice.Yes;
            }
            // A BP's own template is unmarshalled from its stored text. Otherwise a template is
            // built from the global default with no recipients, and with an empty subject and body
            // when no default exists. This converter reads the default on every call, unlike the
            // list converter, which caches it.
            if (_FieldSelector.IsSelected(() => businessProcessDC.TerminalNotification))
            {
                if (businessProcess.terminal_email_template != null)
                {
                    businessProcessDC.TerminalNotification = BaseNotification.Marshal<TerminalNotification>(businessProcess.terminal_email_template);
                }
                else
                {
                    var etemplate = webApiContext.OptionRepository.GetTerminationNotificationTemplate();
                    businessProcessDC.TerminalNotification = new TerminalNotification()
                    {
                        Recipients = null,
                        Subject = etemplate == null ? string.Empty : etemplate.subject,
                        Body = etemplate == null ? string.Empty : etemplate.body,
                    };
                }
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.IsSuspendNotificationEnabled))
            {
                businessProcessDC.IsSuspendNotificationEnabled = businessProcess.is_suspend_notification_enabled == (byte)FormsYesNoChoice.Yes;
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.SuspendNotification))
            {
                if (businessProcess.suspend_email_template != null)
                {
                    businessProcessDC.SuspendNotification = BaseNotification.Marshal<SuspendNotification>(businessProcess.suspend_email_template);
                }
                else
                {
                    var etemplate = webApiContext.OptionRepository.GetSuspendNotificationTemplate();
                    businessProcessDC.SuspendNotification = new SuspendNotification()
                    {
                        Recipients = null,
                        Subject = etemplate == null ? string.Empty : etemplate.subject,
                        Body = etemplate == null ? string.Empty : etemplate.body,
                    };
                }
            }
            if (_FieldSelector.IsSelected(() => businessProcessDC.IsSaveToLF))
            {
                businessProcessDC.IsSaveToLF = (businessProcess.is_savetolf == 1);
            }
            businessProcessDC.SaveToLFFormat = _FieldSelector.IsSelected(() => businessProcessDC.SaveToLFFormat) ? GetSTLFormat(businessProcess.savetolf_format) : FormsWebApiConstants.EmptyPropertyStr;
            if (_FieldSelector.IsSelected(() => businessProcessDC.IsSaveToLFXmlIncluded))
            {
                businessProcessDC.IsSaveToLFXmlIncluded = (businessProcess.is_savetolf_xml_included == 1);
            }
            // Submission manager takes precedence over submitter, and a user with neither role
            // gets UNKNOWN. Each check is a separate role lookup for this BP.
            if (_FieldSelector.IsSelected<short?>(() => (short)businessProcessDC.UserRole))
            {
                businessProcessDC.UserRole = FormsBusinessProcessRole.UNKNOWN;
                if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.ROLE_SUBMISSION_MANAGER, businessProcess.bp_id, TenantScope.Global))
                {
                    businessProcessDC.UserRole = FormsBusinessProcessRole.ROLE_SUBMISSION_MANAGER;
                }
                else if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.ROLE_SUBMITTER, businessProcess.bp_id, TenantScope.Global))
                {
                    businessProcessDC.UserRole = FormsBusinessProcessRole.ROLE_SUBMITTER;
                }
            }

            return businessProcessDC;
        }

        /// <summary>
        /// Converts one entity into the base contract used by list items and single-item views. It
        /// reads the selector from the query parameters and uses per-instance caches for default
        /// templates and favourites, so a page of rows does not repeat those lookups. It picks the
        /// process sub-service by underLeastVisibility. File size, file count, migration errors and
        /// user role still cost lookups per BP.
        /// </summary>
        private BusinessProcessDCBase ConvertToDataContractBase(cf_business_processes businessProcess, LfFormsUser currentLogonUser, IWebApiContext webApiContext, UrlHelper urlHelper, bool underLeastVisibility, string timeZone, string instanceName)
        {
            if (businessProcess == null)
            {
                return null;
            }

            IFieldsSelector fieldsSelector = _BusinessProcessQueryParameters;
            BusinessProcessDCBase businessProcessDC = new BusinessProcessDCBase();

            if (_UserServices == null)
            {
                _UserServices = new UserServices(webApiContext);
            }

            businessProcessDC.Name = fieldsSelector.IsSelected(() => businessProcessDC.Name) ? businessProcess.name : FormsWebApiConstants.EmptyPropertyStr;
            businessProcessDC.FriendlyName = fieldsSelector.IsSelected(() => businessProcessDC.FriendlyName) ? businessProcess.friendly_bp_id_col : FormsWebApiConstants.EmptyPropertyStr;
            businessProcessDC.Description = fieldsSelector.IsSelected(() => businessProcessDC.Description) ? businessProcess.description : FormsWebApiConstants.EmptyPropertyStr;
            // Time zone and instance name are copied whatever the field selection.
            businessProcessDC.TimeZone = timeZone;
            businessProcessDC.InstanceName = instanceName;
            if (fieldsSelector.IsSelected(() => businessProcessDC.AnswersActiveOptionsForProcess))
            {
                businessProcessDC.AnswersActiveOptionsForProcess = businessProcess.faq_options;
            }
            businessProcessDC.AnswersGroupNameForProcess = fieldsSelector.IsSelected(() => businessProcessDC.AnswersGroupNameForProcess) ? businessProcess.faq_group_name == "" ? FormsWebApiConstants.EmptyPropertyStr : businessProcess.faq_group_name : FormsWebApiConstants.EmptyPropertyStr;
            if (fieldsSelector.IsSelected(() => businessProcessDC.AnswersGroupIdForProcess))
            {
                businessProcessDC.AnswersGroupIdForProcess = businessProcess.faq_group_id;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.Creator) && businessProcess.creator_snapshot != null)
            {
                businessProcessDC.Creator = _UserServices.ConvertToDataContract(businessProcess.creator_snapshot);
            }
            // The start URL is built from the friendly id column; when that column is empty, the
            // URL is null.
            businessProcessDC.AbsoluteUrlToStartBP = fieldsSelector.IsSelected(() => businessProcessDC.AbsoluteUrlToStartBP) ? GetAbosulteUrlForStartingBP(urlHelper, businessProcess.friendly_bp_id_col) : FormsWebApiConstants.EmptyPropertyStr;
            businessProcessDC.UpdateOption = fieldsSelector.IsSelected(() => businessProcessDC.UpdateOption) ? GetUpdateOptionString(businessProcess.update_option) : FormsWebApiConstants.EmptyPropertyStr;
            // Here PublishedBy is filled only when a status updater snapshot exists.
            if (fieldsSelector.IsSelected(() => businessProcessDC.PublishedBy) && businessProcess.status_updater_snapshot != null)
            {
                businessProcessDC.PublishedBy = _UserServices.ConvertToDataContract(businessProcess.status_updater_snapshot ?? webApiContext.UserRepository.GetAnonymousUser().cf_user_snapshot.FirstOrDefault());
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.UpdatedBy) && businessProcess.updater_snapshot != null)
            {
                businessProcessDC.UpdatedBy = _UserServices.ConvertToDataContract(businessProcess.updater_snapshot);
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.Id))
            {
                businessProcessDC.Id = businessProcess.bp_id;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.UTCDateCreated))
            {
                businessProcessDC.UTCDateCreated = (businessProcess.date_created ?? DateTime.MaxValue).SpecifyUTC();
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.LocalDateCreated))
            {
                // The local date reuses the UTC value set above when that field was requested;
                // otherwise it recomputes it from the entity. A null conversion result becomes
                // DateTimeOffset.MaxValue. For example, a null date_created becomes
                // DateTime.MaxValue as UTC, and the local value is then converted from that.
                var t1 = businessProcessDC.UTCDateCreated ?? (businessProcess.date_created ?? DateTime.MaxValue).SpecifyUTC();
                businessProcessDC.LocalDateCreated = t1.ConvertUTCToLocalTimeWithOffset(currentLogonUser.GetTimeZone()) ?? DateTimeOffset.MaxValue;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.UTCDateUpdated))
            {
                businessProcessDC.UTCDateUpdated = (businessProcess.date_updated ?? DateTime.MaxValue).SpecifyUTC();
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.LocalDateUpdated))
            {
                var t2 = businessProcessDC.UTCDateUpdated ?? (businessProcess.date_updated ?? DateTime.MaxValue).SpecifyUTC();
                businessProcessDC.LocalDateUpdated = t2.ConvertUTCToLocalTimeWithOffset(currentLogonUser.GetTimeZone()) ?? DateTimeOffset.MaxValue;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.UTCDatePublished))
            {
                businessProcessDC.UTCDatePublished = (businessProcess.status_date_updated ?? DateTime.MaxValue).SpecifyUTC();
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.LocalDatePublished))
            {
                var t3 = businessProcessDC.UTCDatePublished ?? (businessProcess.status_date_updated ?? DateTime.MaxValue).SpecifyUTC();
                businessProcessDC.LocalDatePublished = t3.ConvertUTCToLocalTimeWithOffset(currentLogonUser.GetTimeZone()) ?? DateTimeOffset.MaxValue;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.IsActivated))
            {
                businessProcessDC.IsActivated = (businessProcess.is_activated == (int)BusinessProcessActivationStatus.Published);
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.IsTerminalNotificationEnabled))
            {
                businessProcessDC.IsTerminalNotificationEnabled = businessProcess.is_terminal_notification_enabled == (byte)FormsYesNoChoice.Yes;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.TerminalNotification))
            {
                if (businessProcess.terminal_email_template != null)
                {
                    businessProcessDC.TerminalNotification = BaseNotification.Marshal<TerminalNotification>(businessProcess.terminal_email_template);
                }
                else
                {
                    // The default template is read from the options once per service instance, and
                    // that same object is then assigned to every BP without its own template.
                    if (_TerminalNotificationCache == null)
                    {
                        var etemplate = webApiContext.OptionRepository.GetTerminationNotificationTemplate();
                        _TerminalNotificationCache = new TerminalNotification()
                        {
                            Recipients = null,
                            Subject = etemplate == null ? string.Empty : etemplate.subject,
                            Body = etemplate == null ? string.Empty : etemplate.body,
                        };
                    }
                    businessProcessDC.TerminalNotification = _TerminalNotificationCache;
                }
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.IsSuspendNotificationEnabled))
            {
                businessProcessDC.IsSuspendNotificationEnabled = businessProcess.is_suspend_notification_enabled == (byte)FormsYesNoChoice.Yes;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.SuspendNotification))
            {
                if (businessProcess.suspend_email_template != null)
                {
                    businessProcessDC.SuspendNotification = BaseNotification.Marshal<SuspendNotification>(businessProcess.suspend_email_template);
                }
                else
                {
                    if (_SuspendNotificationCache == null)
                    {
                        var etemplate = webApiContext.OptionRepository.GetSuspendNotificationTemplate();
                        _SuspendNotificationCache = new SuspendNotification()
                        {
                            Recipients = null,
                            Subject = etemplate == null ? string.Empty : etemplate.subject,
                            Body = etemplate == null ? string.Empty : etemplate.body,
                        };
                    }
                    businessProcessDC.SuspendNotification = _SuspendNotificationCache;
                }
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.IsFavorite))
            {
                // The list is fetched only while the field is null and is then stored back, so a
                // page of rows causes at most one repository call. A null repository result
                // becomes an empty list.
                _FavoriteBPList = GetFavoriteBPList(currentLogonUser, webApiContext);
                if (_FavoriteBPList != null)
                {
                    businessProcessDC.IsFavorite = _FavoriteBPList.Contains(businessProcess.bp_id);
                }
                else
                {
                    businessProcessDC.IsFavorite = false;
                }
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.IsSaveToLF))
            {
                businessProcessDC.IsSaveToLF = (businessProcess.is_savetolf == 1);
            }
            businessProcessDC.SaveToLFFormat = fieldsSelector.IsSelected(() => businessProcessDC.SaveToLFFormat) ? GetSTLFormat(businessProcess.savetolf_format) : FormsWebApiConstants.EmptyPropertyStr;
            if (fieldsSelector.IsSelected(() => businessProcessDC.IsSaveToLFXmlIncluded))
            {
                businessProcessDC.IsSaveToLFXmlIncluded = (businessProcess.is_savetolf_xml_included == 1);
            }
            // BPs seen only through limited-submitter access get their processes from the
            // least-visibility service. When the matching service was never built, ProcessList
            // stays unset.
            if (underLeastVisibility)
            {
                if (_ProcessServicesOfLeastVisibility != null)
                {
                    businessProcessDC.ProcessList = _ProcessServicesOfLeastVisibility.Get(businessProcess.cf_bp_processes, urlHelper);
                }
            }
            else
            {
                if (_ProcessServices != null)
                {
                    businessProcessDC.ProcessList = _ProcessServices.Get(businessProcess.cf_bp_processes, urlHelper);
                }
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.UserRole))
            {
                businessProcessDC.UserRole = FormsBusinessProcessRole.UNKNOWN;
                if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.ROLE_SUBMISSION_MANAGER, businessProcess.bp_id, TenantScope.Global))
                {
                    businessProcessDC.UserRole = FormsBusinessProcessRole.ROLE_SUBMISSION_MANAGER;
                }
                else if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.ROLE_SUBMITTER, businessProcess.bp_id, TenantScope.Global))
                {
                    businessProcessDC.UserRole = FormsBusinessProcessRole.ROLE_SUBMITTER;
                }
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.CustomErrorMsg))
            {
                businessProcessDC.CustomErrorMsg = fieldsSelector.IsSelected(() => businessProcessDC.CustomErrorMsg) ? businessProcess.custom_error_msg : FormsWebApiConstants.EmptyPropertyStr;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.UniqueId))
            {
                // A BP without a unique id reports an empty string.
                businessProcessDC.UniqueId = fieldsSelector.IsSelected(() => businessProcessDC.UniqueId) ? (!businessProcess.unique_id.HasValue ? "" : businessProcess.unique_id.ToString()) : FormsWebApiConstants.EmptyPropertyStr;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.InstanceDataRetentionEnabled))
            {
                // Nullable flags count as enabled only when exactly true, so null reads as false.
                businessProcessDC.InstanceDataRetentionEnabled = businessProcess.instance_data_retention_enabled == true;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.InstanceDataRetentionDays))
            {
                businessProcessDC.InstanceDataRetentionDays = businessProcess.instance_data_retention_days;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.InstanceStatsRetentionEnabled))
            {
                businessProcessDC.InstanceStatsRetentionEnabled = businessProcess.instance_stats_retention_enabled == true;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.InstanceStatsRetentionDays))
            {
                businessProcessDC.InstanceStatsRetentionDays = businessProcess.instance_stats_retention_days;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.StorageType))
            {
                // The stored storage type is cast through int? into the enum, so a null column
                // stays null.
                businessProcessDC.StorageType = (AttachmentStorageType?)(int?)businessProcess.storage_type;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.VolumeId))
            {
                businessProcessDC.VolumeId = businessProcess.volume_id;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.VolumeName))
            {
                // Null-conditional access, so a BP with no volume row reports a null volume name.
                businessProcessDC.VolumeName = businessProcess.cf_volumes?.volume_name;
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.UploadedFileSize))
            {
                // File size and file count each run a query per BP against the persistence context
                // of FormsAppContext.Current, not the webApiContext passed in.
                businessProcessDC.UploadedFileSize = cf_bp_attachment_data.SumAttachmentSizeByBp(((EntityContext)FormsAppContext.Current).GetPersistenceContext(), businessProcess.bp_id);
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.UploadedFileNumber))
            {
                businessProcessDC.UploadedFileNumber = cf_bp_attachment_data.GetAttachmentCountByBp(((EntityContext)FormsAppContext.Current).GetPersistenceContext(), businessProcess.bp_id);
            }
            if (fieldsSelector.IsSelected(() => businessProcessDC.MigrationStatus))
            {
                // The stored status byte is cast to the migration status enum and shown as display
                // text. Only the Error state looks up the current migration's error message, which
                // stays unset when no migration record is found.
                var status = (AttachmentMigrationStatus)businessProcess.attachment_migration_status;
                businessProcessDC.MigrationStatus = status.AsDisplayString();

                if (status == AttachmentMigrationStatus.Error)
                {
                    var migration = cf_business_processes.GetCurrentMigrationForBusinessProcess(FormsAppContext.Current, businessProcess.bp_id);
                    if (migration != null)
                    {
                        businessProcessDC.MigrationErrors = migration.error_message;
                    }
                }
            }
            return businessProcessDC;
        }

        /// <summary>
        /// Wraps the base contract. When the BP is not under least visibility and instance
        /// summaries are requested, it copies the view's total and in-progress main instance
        /// counts. Returns null when the view or its BP is missing.
        /// </summary>
        public virtual BusinessProcessDC ConvertToDataContract(cf_business_process_view businessProcessView, LfFormsUser currentLogonUser, IWebApiContext webApiContext, UrlHelper urlHelper, bool underLeastVisibility, string timeZone, string instanceName)
        {
            if (businessProcessView == null || businessProcessView.BusinessProcess == null)
            {
                return null;
            }

            BusinessProcessDC returnDC = new BusinessProcessDC(ConvertToDataContractBase(businessProcessView.BusinessProcess, currentLogonUser, webApiContext, urlHelper, underLeastVisibility, timeZone, instanceName));
            if (!underLeastVisibility)
            {
                if (_BusinessProcessQueryParameters.InstanceSummaryPopulationMode == InstanceSummaryListingMode.Show)
                {
                    returnDC.TotalMainInstanceCount = businessProcessView.TotalInstanceCount;
                    returnDC.MainInstanceInProgressCount = businessProcessView.InstanceInProgressCount;
                }
            }

            return returnDC;
        }

        /// <summary>
        /// Returns the cached list when present; otherwise fetches it by the user's SID and
        /// substitutes an empty list for null. It does not store the result itself;
        /// ConvertToDataContractBase does.
        /// </summary>
        public virtual List<int> GetFavoriteBPList(LfFormsUser currentLogonUser, IWebApiContext webApiContext)
        {
            return _FavoriteBPList == null ? webApiContext.BusinessProcessRepository.GetFavList(currentLogonUser.SID) ?? new List<int>() : _FavoriteBPList;
        }
        /// <summary>
        /// Joins the request host with the URL of the "FriendlyName" route. If route generation
        /// throws, the application path plus "/" plus the friendly id is used instead; for example,
        /// path "/Forms" and id "leave" give the host followed by "/Forms/leave".
        /// </summary>
        private string GetAbosulteUrlForStartingBP(UrlHelper urlHelper, string friendlyNameOrId)
        {
            if (string.IsNullOrEmpty(friendlyNameOrId))
            {
                return null;
            }
            string hostStr = GetHostHelper.GetHost(E_Forms.Infrastructure.FormsAppContext.Current, urlHelper.Request);
            string relativeUriStr = null;
            try
            {
                relativeUriStr = urlHelper.Route("FriendlyName", new
                {
                    controller = "Form",
                    action = "CheckFriendlyName",
                    friendlyName = friendlyNameOrId
                });
            }
            catch (Exception)
            {
                relativeUriStr = HttpContext.Current.Request.ApplicationPath + "/" + friendlyNameOrId;
            }

            return hostStr + relativeUriStr;
        }
        /// <summary>
        /// Only the PDF value maps to "pdf"; every other stored number reads as "tiff".
        /// SetSTLFormat is the reverse mapping.
        /// </summary>
        private string GetSTLFormat(int format)
        {
            if (format == (int)FormsSaveToLFFormat.PDF)
            {
                return "pdf";
            }
            return "tiff";
        }

        /// <summary>
        /// Lists the non-deleted BPs that use a data source of the given external database. The
        /// first data source returned for the database supplies the id to match; if none is found,
        /// the result is an empty list with a zero total. The total counts all matches, while the
        /// list holds one sorted page.
        /// </summary>
        public DataSourceProcessDataDC GetProcesesByDatasource(IEntityContext appContext, int datasourceId, int recordQueriedCount, int recordSkippedCount, string sort, string filterByName)
        {
            int totalCount = 0;
            List<DataSourceProcessDC> bpDcList = new List<DataSourceProcessDC>();

            var dataSource = cf_external_databases.GetDataSourcesOfDb(appContext, datasourceId).FirstOrDefault();
            int tableSpId = dataSource?.datasource_id ?? 0;

            BusinessProcessRepository _BusinessProcessRepository = new BusinessProcessRepository(appContext);
            if (tableSpId != 0)
            {
                // Matches on the resolved data-source id, not on datasourceId itself.
                var criteria = (Expression<Func<cf_business_processes, bool>>)(bp => bp.cf_external_datasources.Any(d => d.datasource_id == tableSpId) && bp.is_deleted == 0);

                if (!string.IsNullOrEmpty(filterByName))
                {
                    criteria = criteria.And(bp => bp.name.Contains(filterByName));
                }

                totalCount = _BusinessProcessQueryObject.DoQueryForCounts(criteria, appContext);
                // The page comes from GetListQuery with no secondary sort, so date_updated
                // descending breaks ties. Only the id and name are kept.
                bpDcList = GetListQuery(criteria, appContext, recordQueriedCount, recordSkippedCount, sort, null)
                    .AsQueryable<cf_business_processes>()
                    .Select(bp => new DataSourceProcessDC()
                    {
                        Id = bp.bp_id,
                        Name = bp.name,
                    })
                    .ToList();

                if (bpDcList.Count > 0)
                {
                    // For each BP on the page, counts the forms that use any data source of this
                    // database, with one repository call per BP.
                    var ids = cf_external_databases.GetDataSourceIdsOfDb(appContext, datasourceId);
                    foreach (var bp in bpDcList)
                    {
                        bp.FormsUsing = _BusinessProcessRepository.CountOfFormsUsingDataSource(bp.Id, ids);
                    }
                }
            }

            return new DataSourceProcessDataDC()
            {
                BusinessProcesses = bpDcList,
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Same pattern for a global repository profile. An unknown profile id gives an empty list
        /// and a zero total; otherwise non-deleted BPs linked to the profile are counted and paged.
        /// Each page entry then gets the number of its steps that use the profile.
        /// </summary>
        public GlobalLfProfileProcessDataDC GetProcesesByGlobalProfile(IEntityContext appContext, int profileId, int recordQueriedCount, int recordSkippedCount, string sort, string filterByName)
        {
            int totalCount = 0;
            List<GlobalLfProfileProcessDC> bpDcList = new List<GlobalLfProfileProcessDC>();

            var profileRepository = new GlobalLfProfileRepository(appContext);
            var profile = profileRepository.Find(profileId);
            BusinessProcessRepository _BusinessProcessRepository = new BusinessProcessRepository(appContext);
            if (profile != null)
            {
                var criteria = (Expression<Func<cf_business_processes, bool>>)(bp => bp.global_lfrepo_profiles.Any(d => d.profile_id == profileId) && bp.is_deleted == 0);

                if (!string.IsNullOrEmpty(filterByName))
                {
                    criteria = criteria.And(bp => bp.name.Contains(filterByName));
                }

                totalCount = _BusinessProcessQueryObject.DoQueryForCounts(criteria, appContext);
                bpDcList = GetListQuery(criteria, appContext, recordQueriedCount, recordSkippedCount, sort, null)
                    .AsQueryable<cf_business_processes>()
                    .Select(bp => new GlobalLfProfileProcessDC()
                    {
                        Id = bp.bp_id,
                        Name = bp.name,
                    })
                    .ToList();

                if (bpDcList.Count > 0)
                {
                    foreach (var bp in bpDcList)
                    {
                        bp.StepCount = _BusinessProcessRepository.CountOfStepsUsingGlobalProfile(bp.Id, profileId);
                    }
                }
            }

            return new GlobalLfProfileProcessDataDC()
            {
                BusinessProcesses = bpDcList,
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Virtual wrapper so the timer registration step can be replaced in a subclass.
        /// </summary>
        public virtual void TimerAddTrigger(cf_timers dbTimer, IEntityContext appContext)
        {
            dbTimer.AddTrigger(appContext);
        }

        /// <summary>
        /// Applies each supplied field of bpDC through UpdateBpItem with its own update option, and
        /// only when the value differs from what is stored. A field counts as supplied when it is
        /// non-null or, for strings, when it is not the empty-property marker. The Commit after the
        /// storage changes precedes the migration and trigger steps, which commit separately.
        /// </summary>
        public virtual ResourceUpdatedResponseDC Update(IWebApiContext webApiContext, int bpId, BusinessProcessDC bpDC)
        {
            IEntityContext appContext = webApiContext.AppContext;
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;
            cf_users actioner = null;
            // The acting user is looked up by SID when one is present, otherwise by active user
            // name, and is passed to every update call.
            if (!string.IsNullOrEmpty(currentLogonUser.SID))
            {
                actioner = webApiContext.UserRepository.GetUserBySID(currentLogonUser.SID);
            }
            else
            {
                actioner = webApiContext.UserRepository.GetActiveUserByName(currentLogonUser.UserName);
            }
            var businessProcess = webApiContext.BusinessProcessRepository.Find(bpId);
            if (bpDC.Name != FormsWebApiConstants.EmptyPropertyStr)
            {
                businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.NAME, bpDC.Name, null, actioner, webApiContext.FormulaRepository);
            }
            if (bpDC.Description != FormsWebApiConstants.EmptyPropertyStr)
            {
                businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.DESC, null, bpDC.Description, actioner, webApiContext.FormulaRepository);
            }
            // Toggle-style options (activation, save to repository, XML included, format) pass no
            // value. They are called only when the requested state differs from the stored one,
            // for example IsActivated true with is_activated 0.
            if (bpDC.IsActivated != null)
            {
                if (!bpDC.IsActivated.Equals(businessProcess.is_activated == 1))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.ACTIVATION, null, null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.IsSaveToLF != null)
            {
                if (!bpDC.IsSaveToLF.Equals(businessProcess.is_savetolf == 1))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.SAVE_TO_LF, null, null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.IsSaveToLFXmlIncluded != null)
            {
                if (!bpDC.IsSaveToLFXmlIncluded.Equals(businessProcess.is_savetolf_xml_included == 1))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.SAVE_TO_LF_XML_INCLUDED, null, null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.SaveToLFFormat != FormsWebApiConstants.EmptyPropertyStr)
            {
                var i = SetSTLFormat(bpDC.SaveToLFFormat);
                if (!i.Equals((int)businessProcess.savetolf_format))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.SAVE_TO_LF_FORMAT, null, null, actioner, webApiContext.FormulaRepository);
                }
            }
            // Null and the marker both mean the FAQ group name was not supplied. A name equal to
            // the BP name, ignoring case, becomes null before validation and comparison. A
            // validation failure is only logged, and the update continues.
            if (bpDC.AnswersGroupNameForProcess != null && bpDC.AnswersGroupNameForProcess != FormsWebApiConstants.EmptyPropertyStr)
            {
                if (String.Equals(bpDC.AnswersGroupNameForProcess, businessProcess.name, StringComparison.OrdinalIgnoreCase))
                {
                    bpDC.AnswersGroupNameForProcess = null;
                }

                try
                {
                    LfFormsRoles.Current.ValidateAnswersGroupForProcess(webApiContext.AppContext, bpDC.AnswersGroupNameForProcess);
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(webApiContext.AppContext, ex);
                }
                if (bpDC.AnswersGroupNameForProcess != businessProcess.faq_group_name)
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.FAQGROUP, bpDC.AnswersGroupNameForProcess, null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.AnswersActiveOptionsForProcess != null)
            {
                if (bpDC.AnswersActiveOptionsForProcess != businessProcess.faq_options)
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.FAQOPTIONS, ((int)bpDC.AnswersActiveOptionsForProcess.Value).ToString(), null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.AnswersGroupIdForProcess != null)
            {
                if (bpDC.AnswersGroupIdForProcess != businessProcess.faq_group_id)
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.FAQGROUPID, bpDC.AnswersGroupIdForProcess.ToString(), null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.CustomErrorMsg != null)
            {
                if (!bpDC.CustomErrorMsg.Equals((businessProcess.custom_error_msg)))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.CUSTOM_PROCESS_VALIDATION_MSG, null, null, actioner, webApiContext.FormulaRepository, bpDC.CustomErrorMsg);
                }
            }
            if (bpDC.IsTerminalNotificationEnabled != null)
            {
                // The boolean is compared as 0 or 1 against the stored byte and passed on as the
                // text "True" or "False".
                if (Convert.ToInt32(bpDC.IsTerminalNotificationEnabled) != businessProcess.is_terminal_notification_enabled)
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.TERMINAL_EMAIL, bpDC.IsTerminalNotificationEnabled.ToString(), null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.TerminalNotification != null)
            {
                // Templates are compared in serialized form, so only a change in the serialized
                // text triggers an update.
                var s = BaseNotification.Serialize(bpDC.TerminalNotification);
                if (s != businessProcess.terminal_email_template)
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.TERMINAL_EMAIL_SETTING, s, null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.IsSuspendNotificationEnabled != null)
            {
                if (Convert.ToInt32(bpDC.IsSuspendNotificationEnabled) != businessProcess.is_suspend_notification_enabled)
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.SUSPEND_EMAIL, bpDC.IsSuspendNotificationEnabled.ToString(), null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.SuspendNotification != null)
            {
                var s = BaseNotification.Serialize(bpDC.SuspendNotification);
                if (s != businessProcess.suspend_email_template)
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.SUSPEND_EMAIL_SETTING, s, null, actioner, webApiContext.FormulaRepository);
                }
            }
            // Only the PROCESS_OPTION_UPDATE token has an effect; any other UpdateOption text is
            // ignored.
            if (bpDC.UpdateOption != FormsWebApiConstants.EmptyPropertyStr)
            {
                if (bpDC.UpdateOption == cf_business_processes.UpdateOption.PROCESS_OPTION_UPDATE.ToString())
                {
                    businessProcess.UpdateBpItem(cf_business_processes.UpdateOption.PROCESS_OPTION_UPDATE, actioner);
                }
            }

            #region do storage updates
            if (bpDC.InstanceDataRetentionEnabled != null)
            {
                // Retention values are compared with the stored nullable values through Equals, so
                // a stored null differs from any supplied value.
                if (!bpDC.InstanceDataRetentionEnabled.Equals(businessProcess.instance_data_retention_enabled))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.INSTANCE_DATA_RETENTION, null, null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.InstanceDataRetentionDays != null)
            {
                if (!bpDC.InstanceDataRetentionDays.Equals(businessProcess.instance_data_retention_days))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.INSTANCE_DATA_RETENTION_DAYS, bpDC.InstanceDataRetentionDays == null ? null : bpDC.InstanceDataRetentionDays.ToString(), null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.InstanceStatsRetentionEnabled != null)
            {
                if (!bpDC.InstanceStatsRetentionEnabled.Equals(businessProcess.instance_stats_retention_enabled))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.INSTANCE_STATS_RETENTION, null, null, actioner, webApiContext.FormulaRepository);
                }
            }
            if (bpDC.InstanceStatsRetentionDays != null)
            {
                if (!bpDC.InstanceStatsRetentionDays.Equals(businessProcess.instance_stats_retention_days))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.INSTANCE_STATS_RETENTION_DAYS, bpDC.InstanceStatsRetentionDays == null ? null : bpDC.InstanceStatsRetentionDays.ToString(), null, actioner, webApiContext.FormulaRepository);
                }
            }
            #endregion

            #region update file storage destination
            var migrationRequired = false;
            AttachmentStorageType origin = default(AttachmentStorageType);
            var originVolId = businessProcess.volume_id;
            // A migration is needed when moving from filesystem to volume storage, or when staying
            // on volume storage with a different volume id. The origin type and volume are
            // captured before the updates below change them, because the migration starts from the
            // old location.
            if (bpDC.StorageType != null && (
               (businessProcess.storage_type == (int)AttachmentStorageType.Filesystem && bpDC.StorageType == AttachmentStorageType.Volume)
               || (byte)bpDC.StorageType == businessProcess.storage_type && bpDC.StorageType == AttachmentStorageType.Volume && bpDC.VolumeId != businessProcess.volume_id))
            {
                // will need to migrate attachments to new volume when select SAVE_TO_VOLUME and the migration has not yet been completed
                migrationRequired = true;
                origin = (AttachmentStorageType)businessProcess.storage_type;
            }
            // The storage type and the volume are separate updates. Choosing filesystem always
            // sends a volume update with a null value, even when no volume was set.
            if (bpDC.StorageType != null && !object.Equals((byte)bpDC.StorageType, businessProcess.storage_type))
            {
                businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.TRANSFER_SOURCE, ((int)bpDC.StorageType).ToString(), null, actioner, webApiContext.FormulaRepository);
            }
            if (bpDC.StorageType == AttachmentStorageType.Filesystem)
            {
                businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.TRANSFER_SOURCE_VOLUME, null, null, actioner, webApiContext.FormulaRepository);
            }
            if (bpDC.VolumeId != null && bpDC.StorageType == AttachmentStorageType.Volume)
            {
                if (!bpDC.VolumeId.Equals(businessProcess.volume_id))
                {
                    businessProcess.UpdateBpItem(appContext, cf_business_processes.UpdateOption.TRANSFER_SOURCE_VOLUME, bpDC.VolumeId.ToString(), null, actioner, webApiContext.FormulaRepository);
                }
            }
            // The settings are committed before migration entries are prepared, and nothing in the
            // migration block rolls them back.
            webApiContext.AppContext.Commit();
            if (migrationRequired)
            {
                var context = FormsAppContext.Current.GetPersistenceContext();
                // Entries are prepared from the old type and volume to the requested volume; a
                // result of -1 means nothing is queued.
                var entriesPrepared = context.PrepareEntriesForFileMigration(bpId, (int)origin, originVolId, (int)bpDC.VolumeId);
                if (entriesPrepared != -1)
                {
                    try
                    {
                        // When the BP's last migration failed, its open failed job is closed by
                        // setting finish_time before a new one is queued. Any error here,
                        // including from queuing, is logged as a warning and does not fail the
                        // update.
                        if (businessProcess.attachment_migration_status == (byte)AttachmentMigrationStatus.Error)
                        {
                            var bpMigrationJob = context.cf_volume_migration.FirstOrDefault(m => m.bp_id == bpId && m.finish_time == null && m.status == (int)AttachmentMigrationStatus.Error);
                            if (bpMigrationJob != null)
                            {
                                bpMigrationJob.finish_time = DateTime.UtcNow;
                                webApiContext.AppContext.Commit();
                            }
                        }
                        new FormsModel.SharedContracts.RoutingEngineServiceProxy().EnqueueMigration(businessProcess.name, entriesPrepared);
                    }
                    catch (Exception ex)
                    {
                        FormsLoggingService.Current.HandleWarning(webApiContext.AppContext, ex);
                    }
                }
            }

            #endregion

            // Runs whenever IsActivated is supplied, even if it matched the stored value. A
            // published BP whose root's first step is a timer start event gets a new timer row and
            // a trigger in the auto-trigger service. Otherwise the root's start triggers are
            // deleted in the database and then in the service.
            if (bpDC.IsActivated != null)
            {
                var rootProcess = businessProcess.cf_bp_processes.First(m => m.IsGlobal);
                var rootStep = rootProcess == null ? null : cf_bp_steps.GetFirstStep(rootProcess);
                if (businessProcess.is_activated == (int)BusinessProcessActivationStatus.Published && rootStep != null && rootStep.step_type == "startEvent" && rootStep.step_sub_type == "timer")
                {
                    // The host name comes from the public domain option and defaults to the
                    // current request's host.
                    var hostName = webApiContext.OptionRepository.GetFormsOptions(OptionKeys.PublicDomainName, false, GetHostHelper.GetHost(FormsAppContext.Current, HttpContext.Current.Request));
                    var triggerInput = new FormsModel.SharedContracts.AutoTriggerParameter()
                    {
                        TriggerType = "StartTimer",
                        CurrentStepId = -1,
                        CurrentUser = BuiltInUsers.SCHEDULED,
                        HostName = hostName,
                        MainInstanceId = 0,
                        WorkerInstanceId = 0,
                        ProcessId = rootProcess.process_id
                    };
                    // The database row mirrors the trigger input and also stores it as JSON; it is
                    // saved through TryCommit before the service is called.
                    var dbTimer = new cf_timers()
                    {
                        trigger_type = triggerInput.TriggerType,
                        step_id = triggerInput.CurrentStepId,
                        main_instance_id = triggerInput.MainInstanceId,
                        worker_instance_id = triggerInput.WorkerInstanceId,
                        process_id = triggerInput.ProcessId,
                        status = (int)TimerStatusValues.On,
                        trigger_para_json = JsonConvert.SerializeObject(triggerInput)
                    };
                    TimerAddTrigger(dbTimer, appContext);
                    appContext.TryCommit(dbTimer);
                    if (_AutoTriggerServiceProxy == null)
                    {
                        _AutoTriggerServiceProxy = new FormsModel.SharedContracts.AutoTriggerServiceProxy();
                    }
                    _AutoTriggerServiceProxy.SetTrigger(triggerInput);
                }
                else
                {
                    // Marks the root process as not auto-triggered and deletes its start triggers,
                    // committing before the service is called.
                    rootProcess.is_autoTriggered = false;
                    List<int> processIds = new List<int>();
                    processIds.Add(rootProcess.process_id);
                    webApiContext.BusinessProcessRepository.DeleteStartTriggerByProcessId(processIds);
                    appContext.Commit();
                    if (_AutoTriggerServiceProxy == null)
                    {
                        _AutoTriggerServiceProxy = new FormsModel.SharedContracts.AutoTriggerServiceProxy();
                    }
                    _AutoTriggerServiceProxy.RemoveStartTriggerByProcessId(processIds);
                }
            }
            return GenerateResourceUpdatedResponse(businessProcess, webApiContext, currentLogonUser);
        }
        /// <summary>
        /// Builds the response from the BP's update timestamp and update option. A null
        /// date_updated gives DateTime.MaxValue for UTC, and DateTimeOffset.MaxValue when local
        /// conversion returns null. UpdatedBy is the current user's latest snapshot, left unset
        /// when there is none.
        /// </summary>
        public virtual ResourceUpdatedResponseDC GenerateResourceUpdatedResponse(cf_business_processes businessProcessUpdated, IWebApiContext webApiContext, LfFormsUser currentLogonUser)
        {
            ResourceUpdatedResponseDC responseDC = new ResourceUpdatedResponseDC();
            responseDC.UTCDateUpdated = (businessProcessUpdated.date_updated ?? DateTime.MaxValue).SpecifyUTC();
            responseDC.LocalDateUpdated = businessProcessUpdated.date_updated.ConvertUTCToLocalTimeWithOffset(currentLogonUser.GetTimeZone()) ?? DateTimeOffset.MaxValue;
            responseDC.UpdateOption = GetUpdateOptionString(businessProcessUpdated.update_option);
            var formsuser = currentLogonUser.GetUserObject().GetLatestSnapshot();//latest user snapshot
            if (formsuser != null)
            {
                UserServices userServices = new UserServices(webApiContext);
                responseDC.UpdatedBy = userServices.ConvertToDataContract(formsuser);
            }
            return responseDC;
        }

        /// <summary>
        /// Only exactly "pdf", matched with case, maps to PDF; anything else, including "PDF", maps
        /// to TIFF.
        /// </summary>
        private int SetSTLFormat(string formatText)
        {
            if (formatText == "pdf")
            {
                return (int)FormsSaveToLFFormat.PDF;
            }
            return (int)FormsSaveToLFFormat.TIFF;
        }
        /// <summary>
        /// Adds or removes the BP id in the user's favourites, keyed by SID, then commits.
        /// </summary>
        public virtual void UpdateIsFavorite(IWebApiContext webApiContext, int bpId, bool isFavorite)
        {
            IEntityContext appContext = webApiContext.AppContext;
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;
            var favStatus = isFavorite ? ActionForFavoriteStatus.ADD : ActionForFavoriteStatus.DELETE;
            webApiContext.BusinessProcessRepository.UpdataFavStatus(currentLogonUser.SID, bpId.ToString(), favStatus);
            appContext.Commit();
        }
        /// <summary>
        /// Deletes the listed BPs in the request, then hands instance, draft and attachment cleanup
        /// to a new thread. Only BPs the query loads are processed, so unknown ids are skipped
        /// silently.
        /// </summary>
        public virtual void Delete(IWebApiContext webApiContext, int[] bpIdList)
        {
            IEntityContext appContext = webApiContext.AppContext;
            // Preloads forms, base data and the process graph (steps, transitions, step variables
            // and their fields, sequence flows) for the deletion loop.
            BusinessProcessPreLoadingComponents loadingMode = new BusinessProcessPreLoadingComponents()
            {
                Components = new List<BusinessProcessComponents>(),
                ProcessPreLoading = new ProcessPreLoadingComponents()
                {
                    Components = new List<ProcessComponents>()
                }
            };
            loadingMode.Components.Add(BusinessProcessComponents.FormComponents);
            loadingMode.Components.Add(BusinessProcessComponents.Base);
            loadingMode.ProcessPreLoading.Components.Add(ProcessComponents.Transition);
            loadingMode.ProcessPreLoading.Components.Add(ProcessComponents.Step);
            loadingMode.ProcessPreLoading.Components.Add(ProcessComponents.StepVariable);
            loadingMode.ProcessPreLoading.Components.Add(ProcessComponents.StepVariableField);
            loadingMode.ProcessPreLoading.Components.Add(ProcessComponents.TransitionSequenceFlow);
            var bps = _BusinessProcessQueryObject.DoQuery(bp => bpIdList.Contains(bp.bp_id), loadingMode, appContext);
            // Collects only each BP's global process; BPs without one add no id to the timer
            // removal.
            var processIds = bps.Select(bp =>
            {
                var process = bp.cf_bp_processes.FirstOrDefault(p => p.is_global == 1);
                return process;
            }).Where(bp => bp != null).Select(bp => bp.process_id).ToList();
            foreach (var bp in bps)
            {
                // The actioner is looked up again for every BP in the loop.
                cf_users actioner = null;
                if (!string.IsNullOrEmpty(webApiContext.CurrentLogonUserStub.SID))
                {
                    actioner = webApiContext.UserRepository.GetUserBySID(webApiContext.CurrentLogonUserStub.SID);
                }
                else
                {
                    actioner = webApiContext.UserRepository.GetActiveUserByName(webApiContext.CurrentLogonUserStub.UserName);
                }
                webApiContext.BusinessProcessRepository.DeleteProcess(bp, actioner, true);
                webApiContext.BusinessProcessRepository.ClearCache(bp);
                webApiContext.DatasetRepository.DeleteAgkByBP(bp.bp_id);
            }
            // Timer rows for the collected processes are deleted and all changes are committed
            // before the auto-trigger service is called. If routing is not running, that is logged
            // as debug and deletion still succeeds. Other service errors are rethrown after the
            // commit, and the cleanup thread is then not started.
            cf_timers.DeleteTriggerByProcessId(webApiContext.AppContext, processIds);
            appContext.Commit();
            if (_AutoTriggerServiceProxy == null)
            {
                _AutoTriggerServiceProxy = new FormsModel.SharedContracts.AutoTriggerServiceProxy();
            }
            try
            {
                _AutoTriggerServiceProxy.RemoveTriggerByProcessId(processIds);
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == QuaraZo.CommonUtils.Exceptions.FormsErrorCode.RoutingNotAvailable)
                {
                    FormsLoggingService.Current.LogDebugInfo("Routing is not running, no need to remove timer triggers.", "BusinessProcessServices.Delete");
                }
                else
                {
                    throw;
                }
            }

            // The identity and ids are read on the request thread, because HttpContext.Current is
            // not available on the new thread.
            var li = (ObnevioIdentity)HttpContext.Current.User.Identity;
            var listbpids = bps.Select(bp => bp.bp_id).ToArray();
            Thread workThread = new Thread(() => DeleteProcessInstanceThread(li, listbpids));
            workThread.Start();
        }

        /// <summary>
        /// Delete all the attachements of listed processes
        /// </summary>
        /// <param name="li"></param>
        /// <param name="businessProcessList"></param>
        public void DeleteProcessInstanceThread(ObnevioIdentity li, int[] businessProcessList)
        {

            // Runs on the worker thread. It deletes the stored routing request file for each
            // submission of the BPs' main instances, ignoring errors per file, and logs any other
            // failure. It then runs instance deletion, opening its own contexts rather than using
            // the request's.
            try
            {
                using (LFFormsEntities efContext = new LFFormsEntities())
                using (GeneralEntityContext eContext = new GeneralEntityContext(efContext))
                using (MainInstanceRepository repo = new MainInstanceRepository(eContext))
                {
                    // Files are found through submission uqids while the main instances still
                    // exist, before DeleteProcessInstance removes those rows.
                    var instIds = repo.GetMainInstanceIdsByBPIds(businessProcessList);
                    if (instIds.Length > 0)
                    {
                        using (SubmissionRepository smtRepo = new SubmissionRepository(eContext))
                        {
                            var uqids = smtRepo.GetSubmissionUqidByMainInsts(instIds);
                            foreach (var uqid in uqids)
                            {
                                WebCommonCtrls.CommonUtility.IgnoreExceptions(() =>
                                {
                                    RoutingRequestToFile.DeleteFile(uqid, false);
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.HandleError(null, e);
            }
            Thread.CurrentThread.IsBackground = true;
            // Instance deletion runs even when file cleanup failed, because the catch above only
            // logs.
            DeleteProcessInstance(li, businessProcessList);

        }
        /// <summary>
        /// Main instances go first (their timers, attachments and rows), then drafts, then
        /// process-wide attachments. Each step catches and logs its own errors, so a failure in one
        /// does not stop the next.
        /// </summary>
        public void DeleteProcessInstance(ObnevioIdentity currentUser, int[] bpIds)
        {
            DeleteProcessMainInstances(currentUser, bpIds);
            DeleteProcessDrafts(bpIds);
            DeleteProcessAttachments(bpIds);
        }

        private void DeleteProcessMainInstances(ObnevioIdentity currentUser, int[] bpIds)
        {
            try
            {
                using (var efContext = new LFFormsEntities())
                using (GeneralEntityContext eContext = new GeneralEntityContext(efContext))
                using (MainInstanceRepository repo = new MainInstanceRepository(eContext))
                {
                    // Timers are cleared only for running instances, while attachments and rows
                    // are removed for all main instances of the BPs.
                    var runningInstIds = repo.GetRunningInstanceIdsByBPIds(bpIds);
                    ClearInstanceTimer(eContext, runningInstIds.ToList());
                    var instIds = repo.GetMainInstanceIdsByBPIds(bpIds);
                    DeleteInstanceAttachments(eContext, instIds);
                    repo.DeleteMainInstances(instIds);
                }
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.HandleError(null, e);
            }
        }

        /// <summary>
        /// Deletes non-start timer triggers and task reminder timers for the instances, commits,
        /// then asks the auto-trigger service to drop them. Routing not running is only logged.
        /// Other service errors reach the caller's catch, which then skips that caller's attachment
        /// and instance deletion.
        /// </summary>
        private void ClearInstanceTimer(IEntityContext context, List<int> instIds)
        {

            cf_timers.DeleteNonStartTriggerByMainInstanceId(context, instIds);
            task_reminder_timers.DeleteTriggerByMainInstanceId(context, instIds);
            context.Commit();
            try
            {
                new FormsModel.SharedContracts.AutoTriggerServiceProxy().RemoveTriggerByInstanceId(instIds.ToList());
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == QuaraZo.CommonUtils.Exceptions.FormsErrorCode.RoutingNotAvailable)
                {
                    FormsLoggingService.Current.LogDebugInfo("Routing is not running, no need to remove timer triggers.", "BusinessProcessServices.ClearInstanceTimer");
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Drafts are deleted in their own context, and errors are only logged.
        /// </summary>
        private void DeleteProcessDrafts(int[] bpIds)
        {
            try
            {
                using (var efContext = new LFFormsEntities())
                using (var eContext = new GeneralEntityContext(efContext))
                {
                    new SubmissionRepository(eContext).DeleteDraftsInProcess(bpIds);
                }
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.HandleError(null, e);
            }
        }

        /// <summary>
        /// With attachment transfer off, each BP's attachments are cleaned up and committed on
        /// their own, so a failing BP is logged and the rest continue. With transfer on, the whole
        /// id list goes to the transfer service in one call.
        /// </summary>
        private void DeleteProcessAttachments(int[] bpIds)
        {
            try
            {
                if (!GlobalVariables.EnableAttachmentTransfer)
                {
                    using (var efContext = new LFFormsEntities())
                    using (var eContext = new GeneralEntityContext(efContext))
                    {
                        foreach (int bpId in bpIds)
                        {
                            try
                            {
                                AttachmentHelper.Instance.CleanUpAttachmentForProcess(eContext, bpId);
                                eContext.Commit();
                            }
                            catch (Exception e)
                            {
                                FormsLoggingService.Current.HandleError(eContext, e);
                            }
                        }
                    }
                }
                else
                {
                    new FormsModel.SharedContracts.AttachmentTransferProxy().DeleteAttachmentsForBp(bpIds);
                }
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.HandleError(null, e);
            }
        }

        /// <summary>
        /// Uses the same switch for instance attachments. Failures are logged as warnings, so the
        /// caller still deletes the instance rows afterwards.
        /// </summary>
        private void DeleteInstanceAttachments(IEntityContext context, int[] instIds)
        {
            try
            {
                if (!GlobalVariables.EnableAttachmentTransfer)
                {
                    AttachmentHelper.Instance.DeleteAttachmentForInstances(context, instIds);
                }
                else
                {
                    new FormsModel.SharedContracts.AttachmentTransferProxy().DeleteAttchmentsForInstance(instIds);
                }
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.HandleWarning(FormsAppContext.Current, e);
            }
        }

        /// <summary>
        /// Writes the same custom title and time zone to every root process of the BP and marks the
        /// BP's update option as a top-level attribute change. It then commits and returns the
        /// update response.
        /// </summary>
        public virtual ResourceUpdatedResponseDC UpdateTopLevelProcesses(IWebApiContext webContext, cf_business_processes bp, TopLevelProcessDC dc)
        {
            foreach (var rootProcess in bp.GetRootProccesses())
            {
                rootProcess.customized_title = dc.CustomTitle;
                rootProcess.tz_setting = dc.TimeZone;
                rootProcess.cf_business_processes.update_option = (short)cf_business_processes.UpdateOption.TOP_LEVEL_ATTRIBUTE_UPDATE;
            }

            webContext.AppContext.Commit();
            return GenerateResourceUpdatedResponse(bp, webContext, webContext.CurrentLogonUserStub);
        }
        /// <summary>
        /// Maps a stored update option to its localized display text; null and unmapped options
        /// give "". Several options share a text; for example, NAME and DESC both map to the name
        /// and description change text.
        /// </summary>
        public static string GetUpdateOptionString(short? uo)
        {
            if (uo == null)
            {
                return "";
            }

            switch ((cf_business_processes.UpdateOption)(int)uo)
            {
                case cf_business_processes.UpdateOption.NAME:
                    return FormsResource.Properties.Resources.STR_NAMEDESCRIPTION_CHANGE;
                case cf_business_processes.UpdateOption.DESC:
                    return FormsResource.Properties.Resources.STR_NAMEDESCRIPTION_CHANGE;
                case cf_business_processes.UpdateOption.ACTIVATION:
                    return FormsResource.Properties.Resources.STR_ACTIVATION_CHANGE;
                case cf_business_processes.UpdateOption.ADD_FORM:
                    return FormsResource.Properties.Resources.STR_DELETEFORM_CHANGE;
                case cf_business_processes.UpdateOption.ROUTING_IMPLICITLY_UPDATED:
                    return FormsResource.Properties.Resources.STR_ROUTING_CHANGE;
                case cf_business_processes.UpdateOption.ROUTING_EXPLICITLY_UPDATED:
                    // The form-update text is a format string; it is filled with an empty value
                    // and trimmed.
                    return string.Format(FormsResource.Properties.Resources.STR_FORM_UPDATE, "").Trim();
                case cf_business_processes.UpdateOption.DELETE_FORM:
                    return FormsResource.Properties.Resources.STR_DELETION_CHANGE;
                case cf_business_processes.UpdateOption.ACCESS_CONTROL_UPDATE:
                    return FormsResource.Properties.Resources.STR_SECURITY_CHANGE;
                case cf_business_processes.UpdateOption.SAVE_TO_LF:
                    return FormsResource.Properties.Resources.STR_STL_CHANGE;
                case cf_business_processes.UpdateOption.SAVE_TO_LF_FORMAT:
                    return FormsResource.Properties.Resources.STR_STL_CHANGE;
                case cf_business_processes.UpdateOption.SAVE_TO_LF_XML_INCLUDED:
                    return FormsResource.Properties.Resources.STR_STL_CHANGE;
                case cf_business_processes.UpdateOption.FRIENDLYNAME:
                    return FormsResource.Properties.Resources.STR_FRIENDLYNAME_CHANGE;
                case cf_business_processes.UpdateOption.ADD_VIEW:
                    return FormsResource.Properties.Resources.STR_ADDVIEW_CHANGE;
                case cf_business_processes.UpdateOption.MODIFY_VIEW:
                    return FormsResource.Properties.Resources.STR_MODIFYVIEW_CHANGE;
                case cf_business_processes.UpdateOption.Delete_VIEW:
                    return FormsResource.Properties.Resources.STR_DELVIEW_CHANGE;
                case cf_business_processes.UpdateOption.ATTRIBUTE_UPDATE:
                    return FormsResource.Properties.Resources.STR_ATTRIBUTE_UPDATE;
                case cf_business_processes.UpdateOption.TOP_LEVEL_ATTRIBUTE_UPDATE:
                    return FormsResource.Properties.Resources.STR_TOP_LEVEL_ATTRIBUTE_UPDATE;
                case cf_business_processes.UpdateOption.FAQGROUPID:
                    return FormsResource.Properties.Resources.STR_FAQ_CHANGE;
                case cf_business_processes.UpdateOption.FAQGROUP:
                    return FormsResource.Properties.Resources.STR_FAQ_CHANGE;
                case cf_business_processes.UpdateOption.FAQOPTIONS:
                    return FormsResource.Properties.Resources.STR_FAQ_CHANGE;
                case cf_business_processes.UpdateOption.ROOT_PROCESS_TIMEZONE:
                    return FormsResource.Properties.Resources.STR_PROCESS_TIME_ZONE_UPDATE;
                case cf_business_processes.UpdateOption.ROOT_PROCESS_NAME:
                    return FormsResource.Properties.Resources.STR_INSTANCE_NAME_UPDATE;
                case cf_business_processes.UpdateOption.CUSTOM_PROCESS_VALIDATION_MSG:
                    return FormsResource.Properties.Resources.STR_CUSTOM_PROCESS_VALIDATION_UPDATE;
                case cf_business_processes.UpdateOption.DASHBOARD_SECURITY_UPDATE:
                    return FormsResource.Properties.Resources.STR_DASHBOARD_SECURITY_UPDATE;
                case cf_business_processes.UpdateOption.TERMINAL_EMAIL:
                    return FormsResource.Properties.Resources.STR_TERMINAL_NOTI_CHANGE;
                case cf_business_processes.UpdateOption.TERMINAL_EMAIL_SETTING:
                    return FormsResource.Properties.Resources.STR_TERMINAL_NOTI_CHANGE;
                case cf_business_processes.UpdateOption.NEW_FORM_CREATED:
                    return FormsResource.Properties.Resources.STR_FORM_CREATED;
                case cf_business_processes.UpdateOption.PROCESS_OPTION_UPDATE:
                    return FormsResource.Properties.Resources.STR_PROCESS_OPTION_CHANGE;
                case cf_business_processes.UpdateOption.TRANSFER_SOURCE:
                    return FormsResource.Properties.Resources.STR_FILE_STORAGE_LOCATION_CHANGED;
                case cf_business_processes.UpdateOption.TRANSFER_SOURCE_VOLUME:
                    return FormsResource.Properties.Resources.STR_FILE_STORAGE_LOCATION_CHANGED;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Computes each requested counter with a fresh filter for its category name and the same
        /// name filter; unrequested counters stay unset. Each GetFilterCriteria call also resets
        /// the role lists and may reload the favourite list.
        /// </summary>
        public virtual BusinessProcessCountsDC GetCounts(IWebApiContext webApiContext, string filterByName)
        {
            IEntityContext appContext = webApiContext.AppContext;
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;

            BusinessProcessCountsDC businessProcessCountsDC = new BusinessProcessCountsDC();

            Expression<Func<cf_business_processes, bool>> filterCriteria = null;
            //count for all
            if (_FieldSelector.IsSelected(() => businessProcessCountsDC.CountOfAllBP, _BPCountsFieldArrayToPopulate))
            {
                // GetFilterCriteria parses the category name ignoring case. A name that does not
                // parse adds no category condition, so that count covers everything the access
                // filter allows.
                filterCriteria = GetFilterCriteria(webApiContext, "ALL", filterByName, -1, currentLogonUser, null);
                businessProcessCountsDC.CountOfAllBP = _BusinessProcessQueryObject.DoQueryForCounts(filterCriteria, appContext);
            }

            //count for favorits
            if (_FieldSelector.IsSelected(() => businessProcessCountsDC.CountOfFavoriteBP, _BPCountsFieldArrayToPopulate))
            {
                filterCriteria = GetFilterCriteria(webApiContext, "favorite", filterByName, -1, currentLogonUser, null);
                businessProcessCountsDC.CountOfFavoriteBP = _BusinessProcessQueryObject.DoQueryForCounts(filterCriteria, appContext);
            }

            //count for published
            if (_FieldSelector.IsSelected(() => businessProcessCountsDC.CountOfPublishedBP, _BPCountsFieldArrayToPopulate))
            {
                filterCriteria = GetFilterCriteria(webApiContext, "published", filterByName, -1, currentLogonUser, null);
                businessProcessCountsDC.CountOfPublishedBP = _BusinessProcessQueryObject.DoQueryForCounts(filterCriteria, appContext);
            }
            //count for favorites and published
            if (_FieldSelector.IsSelected(() => businessProcessCountsDC.CountOfFavoritePublishedBP, _BPCountsFieldArrayToPopulate))
            {
                filterCriteria = GetFilterCriteria(webApiContext, "favoritePublished", filterByName, -1, currentLogonUser, null);
                businessProcessCountsDC.CountOfFavoritePublishedBP = _BusinessProcessQueryObject.DoQueryForCounts(filterCriteria, appContext);
            }


            return businessProcessCountsDC;
        }

        /// <summary>
        /// Requires a BP id, an instance id or both, and throws PersistenceError otherwise. Errors
        /// are filtered by whichever ids are given, sorted newest first, then skip and limit apply;
        /// for example, skip 20 and limit 10 return the 21st to 30th newest.
        /// </summary>
        public InstanceErrorDCList GetProcessInstanceErrors(IWebApiContext webApiContext, int? bpId, int? instanceId, int limit, int skip)
        {
            InstanceErrorDCList errors = new InstanceErrorDCList();
            if (!bpId.HasValue && !instanceId.HasValue)
            {
                throw LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.PersistenceError);
            }
            Expression<Func<bp_instance_error, bool>> filter = (s) => true;
            if (bpId.HasValue)
            {
                filter = filter.And(s => s.bp_id == bpId);
            }
            if (instanceId.HasValue)
            {
                filter = filter.And(s => s.bp_instance_id == instanceId);
            }

            foreach (var error in webApiContext.AppContext.GetPersistenceContext().bp_instance_error.Where(filter).OrderByDescending(s => s.date).Skip(skip).Take(limit).ToList())
            {
                var errorDC = ConvertInstanceErrorToDC(webApiContext, error);
                errors.Add(errorDC);
            }

            return errors;
        }

        public InstanceErrorDC ConvertInstanceErrorToDC(IWebApiContext webApiContext, bp_instance_error error)
        {
            // Every error is typed as an instance record, and its date is converted to UTC and
            // then localized for the current user.
            var errorDC = new InstanceErrorDC();
            errorDC.Type = (int)RecordTypes.Instance;
            errorDC.Date = webApiContext.CurrentLogonUserStub.LocalizeDateForDC(error.date.ToUniversalTime());
            errorDC.Message = error.message;
            return errorDC;
        }

    }
}
