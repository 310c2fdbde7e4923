/*
 * Builds API data contracts for business processes from entity rows, filling only the fields and
 * child collections that the query parameters ask for. The parameterized constructor stores the
 * parameters and creates a sub-service only for each child parameter set that is present. Get then
 * picks the global processes as top-level entries and, in All mode, attaches their sub-processes
 * from the same input list. Each scalar field is guarded by the field selector, which is the
 * parameters object itself cast to IFieldsSelector. Child lists (routing object, forms,
 * attributes, milestones, swimming lanes) are handed to the sub-services and skipped when a
 * sub-service is absent or reports no population. Start modes come from the process's first active
 * start event, with a thumbnail URL built from the request host and named routes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web;

using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.EntityModels;
using System.Web.Http.Routing;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using QuaraZo.Api.DataContract;
using E_Forms.Infrastructure;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Holds the process query parameters plus optional sub-services; a null sub-service means that
    /// part of the contract is not populated.
    /// </summary>
    public class ProcessServices : ApiQueryServices
    {
        IProcessQueryParameters _ProcessQueryParameters;
        FormServices _FormServices;
        AttributeServices _AttributeServices;
        RoutingObjectServices _RoutingObjectServices;
        MilestoneServices _MilestoneServices;
        SwimmingLaneServices _SwimmingLaneServices;
        NonExecutableServices _NonExecutableServices;
        IFieldsSelector _fieldSelector;
        /// <summary>
        /// Lazily casts the query parameters to IFieldsSelector and caches the result once it is
        /// non-null. Every Convert method depends on this cast succeeding, so the parameters object
        /// must implement IFieldsSelector.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _ProcessQueryParameters != null)
                {
                    _fieldSelector = _ProcessQueryParameters as IFieldsSelector;
                }

                return _fieldSelector;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ProcessServices() 
        { 
        }

        /// <summary>
        /// Chains to the parameterless constructor and then assigns the parameters. The assignment
        /// must come before IntializeSubServices, because that method reads every child parameter
        /// set from this field.
        /// </summary>
        public ProcessServices(IProcessQueryParameters processQueryParameters)
            :this()
        {
            _ProcessQueryParameters = processQueryParameters;
            
            IntializeSubServices();
        }

        /// <summary>
        /// Reads the parameters directly, so it is only meaningful on an instance built with the
        /// parameterized constructor.
        /// </summary>
        public override bool IsPopulationNone
        {
            get { return _ProcessQueryParameters.ProcessPopulationMode == ProcessListingMode.None; }
        }

        /// <summary>
        /// Creates each sub-service only when its matching parameter set is non-null; the Convert
        /// methods null-check these fields before use. RoutingObjectServices receives the whole
        /// process parameters rather than just its own part, because it also reads the
        /// non-executable parameters from them.
        /// </summary>
        protected void IntializeSubServices()
        {
            if (_ProcessQueryParameters != null)
            {
                if (_ProcessQueryParameters.RoutingObjectQueryParameters != null)
                {
                    _RoutingObjectServices = new RoutingObjectServices(_ProcessQueryParameters);
                }

                if (_ProcessQueryParameters.FormQueryParameters != null)
                {
                    _FormServices = new FormServices(_ProcessQueryParameters.FormQueryParameters);
                }

                if (_ProcessQueryParameters.AttributeQueryParameters != null)
                {
                    _AttributeServices = new AttributeServices(_ProcessQueryParameters.AttributeQueryParameters);
                }

                if (_ProcessQueryParameters.MilestoneQueryParameters != null)
                {
                    _MilestoneServices = new MilestoneServices(_ProcessQueryParameters.MilestoneQueryParameters);
                }

                if (_ProcessQueryParameters.SwimmingLaneQueryParameters != null)
                {
                    _SwimmingLaneServices = new SwimmingLaneServices(_ProcessQueryParameters.SwimmingLaneQueryParameters);
                }
                if (_ProcessQueryParameters.NonExecutableQueryParameters != null)
                {
                    _NonExecutableServices = new NonExecutableServices(_ProcessQueryParameters.NonExecutableQueryParameters);
                }
            }
        }

        /// <summary>
        /// Returns null in None mode. Otherwise only rows with is_global == 1 become top-level
        /// entries, while the full list is still passed down so sub-processes can be found. For
        /// example, given A (global, id 5) and B (not global, root_process_id 5), the result holds
        /// one entry, A, which lists B as a sub-process in All mode.
        /// </summary>
        public virtual TopLevelProcessDCList Get(IEnumerable<cf_bp_processes> processList, UrlHelper urlHelper)
        {
            if (_ProcessQueryParameters.ProcessPopulationMode != ProcessListingMode.None)
            {
                TopLevelProcessDCList processDCList = new TopLevelProcessDCList();            
                List<cf_bp_processes> topLevelProcessList = processList.Where(p => p.is_global == 1).ToList();
                foreach (cf_bp_processes topLevelProcess in topLevelProcessList)
                {
                    processDCList.Add(this.ConvertToTopLevelProcessDataContract(topLevelProcess, processList, urlHelper));
                }

                return processDCList;
            }

            return null;
        }

        public TopLevelProcessDC ConvertToTopLevelProcessDataContract(cf_bp_processes process, IEnumerable<cf_bp_processes> processList, UrlHelper urlHelper)
        {
            TopLevelProcessDC processDC = new TopLevelProcessDC();
            // Name is always assigned: when it is not selected it gets the "__NA" placeholder,
            // whereas the other unselected fields keep their defaults.
            processDC.Name = _FieldSelector.IsSelected(() => processDC.Name) ? process.process_name : "__NA";

            if (_FieldSelector.IsSelected(() => processDC.ProcessStyle))
            {
                processDC.ProcessStyle = process.style_json;
            }

            if (_FieldSelector.IsSelected(() => processDC.Id))
            {
                processDC.Id = process.process_id;
            }

            if (_FieldSelector.IsSelected(() => processDC.StartingEntityId))
            {
                processDC.StartingEntityId = process.start_entity_id;
            }

            if (_FieldSelector.IsSelected(() => processDC.StartModeList))
            {
                processDC.StartModeList = GetStartModes(process,urlHelper);
            }


            if (_FieldSelector.IsSelected(() => processDC.UniqueId))
            {
                // A null unique_id becomes an empty string, not null.
                processDC.UniqueId = process.unique_id == null ? "" : process.unique_id.ToString(); 
            }

            // The routing object is filled only when its sub-service exists and its own mode is
            // not None.
            if (_RoutingObjectServices != null && !_RoutingObjectServices.IsPopulationNone)
            {
                processDC.RoutingObject = _RoutingObjectServices.Get(process.cf_bp_steps, process.cf_bp_transitions,process.cf_bp_non_executables,process.cf_bp_task_reminders);
            }

            // Sub-processes are attached only in All mode. Every row whose root_process_id equals
            // this process id is added to one flat list.
            if (this._ProcessQueryParameters.ProcessPopulationMode == ProcessListingMode.All)
            {
                processDC.SubProcessDCList = new SubProcessDCList();
                List<cf_bp_processes> subProcessList = processList.Where(sp => sp.root_process_id == process.process_id).ToList();
                foreach (cf_bp_processes subProcess in subProcessList)
                {
                    processDC.SubProcessDCList.Add(ConvertToSubProcessDataContract(subProcess));
                }
            }

            if (_FormServices != null && !_FormServices.IsPopulationNone)
            {
                processDC.FormDCList = _FormServices.Get(process.cf_forms);
            }

            if (_AttributeServices != null && !_AttributeServices.IsPopulationNone)
            {
                // Attribute rows with is_deleted == 1 are filtered out before conversion.
                processDC.AttributeDCList = _AttributeServices.Get(process.cf_bp_dataset.Where(d => d.is_deleted != 1));
            }

            if (_FieldSelector.IsSelected(() => processDC.CustomTitle))
            {
                processDC.CustomTitle = process.customized_title;
            }

            if (_FieldSelector.IsSelected(() => processDC.TimeZone))
            {
                processDC.TimeZone = process.tz_setting;
            }

            if (_MilestoneServices != null && !_MilestoneServices.IsPopulationNone)
            {
                processDC.MilestoneDCList = _MilestoneServices.Get(process.cf_bp_milestones);
            }

            if (_SwimmingLaneServices != null && !_SwimmingLaneServices.IsPopulationNone)
            {
                processDC.SwimmingLaneDCList = _SwimmingLaneServices.Get(process.cf_bp_swimming_lanes);
            }

            return processDC;
        }

        /// <summary>
        /// Maps a swimming-lane row field by field under the same selector used for processes.
        /// IsDeleted is true only when is_deleted equals 1.
        /// </summary>
        public SwimmingLane ConvertToSwimmingLaneDataContract(cf_bp_swimming_lanes swimmingLane)
        {
            SwimmingLane swimmingLaneDC = new SwimmingLane();

            if (_FieldSelector.IsSelected(() => swimmingLaneDC.SwimmingLaneId))
            {
                swimmingLaneDC.SwimmingLaneId = swimmingLane.swimming_lane_id;
            }

            if (_FieldSelector.IsSelected(() => swimmingLaneDC.ProcessId))
            {
                swimmingLaneDC.ProcessId = swimmingLane.process_id;
            }

            if (_FieldSelector.IsSelected(() => swimmingLaneDC.IsDeleted))
            {
                swimmingLaneDC.IsDeleted = swimmingLane.is_deleted == 1;
            }

            if (_FieldSelector.IsSelected(() => swimmingLaneDC.Name))
            {
                swimmingLaneDC.Name = swimmingLane.name;
            }

            if (_FieldSelector.IsSelected(() => swimmingLaneDC.BackgroundColor))
            {
                swimmingLaneDC.BackgroundColor = swimmingLane.bg_color;
            }

            if (_FieldSelector.IsSelected(() => swimmingLaneDC.ConfigJson))
            {
                swimmingLaneDC.ConfigJson = swimmingLane.config_json;
            }

            if (_FieldSelector.IsSelected(() => swimmingLaneDC.EndsAt))
            {
                swimmingLaneDC.EndsAt = swimmingLane.ends_at;
            }

            return swimmingLaneDC;
        }

        /// <summary>
        /// Copies the id, definition and style JSON of a non-executable row, each only when
        /// selected.
        /// </summary>
        public NonExecutable ConvertToNonExecutableDataContract(cf_bp_non_executables nonExecutable)
        {
            NonExecutable nonExecutableDC = new NonExecutable();

            if (_FieldSelector.IsSelected(() => nonExecutableDC.ObjectId))
            {
                nonExecutableDC.ObjectId = nonExecutable.object_id;
            }

            if (_FieldSelector.IsSelected(() => nonExecutableDC.DefinitionJson))
            {
                nonExecutableDC.DefinitionJson = nonExecutable.definition_json;
            }

            if (_FieldSelector.IsSelected(() => nonExecutableDC.StyleJson))
            {
                nonExecutableDC.StyleJson = nonExecutable.style_json;
            }

            return nonExecutableDC;
        }

        public ProcessDC ConvertToSubProcessDataContract(cf_bp_processes subProcess)
        {
            // Sub-process fields are checked against their own field array, not the top-level
            // list. The cast requires the parameters to be the concrete ProcessQueryParameters
            // type; any other implementation throws InvalidCastException.
            string[] subProcessFieldArrayToPopulate = ((ProcessQueryParameters)_ProcessQueryParameters)._SubProcessFieldArrayToPopulate;

            ProcessDC subProcessDC = new ProcessDC();
            subProcessDC.Name = _FieldSelector.IsSelected(() => subProcessDC.Name, subProcessFieldArrayToPopulate) ? subProcess.process_name : "__NA";            
            // Type is translated through GetSubProcessType, which throws on an empty or unknown
            // code, so one bad row aborts the whole conversion.
            subProcessDC.Type = _FieldSelector.IsSelected(() => subProcessDC.Type, subProcessFieldArrayToPopulate) ? GetSubProcessType(subProcess.type) : "__NA";

            if (_FieldSelector.IsSelected(() => subProcessDC.ProcessStyle, subProcessFieldArrayToPopulate))
            {
                subProcessDC.ProcessStyle = subProcess.style_json;
            }

            if (_FieldSelector.IsSelected(() => subProcessDC.Id, subProcessFieldArrayToPopulate))
            {
                subProcessDC.Id = subProcess.process_id;
            }

            if (_FieldSelector.IsSelected(() => subProcessDC.ParentId, subProcessFieldArrayToPopulate))
            {
                subProcessDC.ParentId = subProcess.parent_process_id;
            }

            // UniqueId is checked against the main field list and not the sub-process array.
            if(_FieldSelector.IsSelected(() => subProcessDC.UniqueId))
            {
                subProcessDC.UniqueId = _FieldSelector.IsSelected(() => subProcessDC.UniqueId) ? (subProcess.unique_id == null ?  "" : subProcess.unique_id.ToString()) : "__NA";
            }

            // IsDeleted and IsActivated are set whether or not they are selected, each true only
            // for the value 1.
            subProcessDC.IsDeleted = subProcess.is_deleted == 1;
            subProcessDC.IsActivated = subProcess.is_activated == 1;

            // Unlike the top-level path, this does not check IsPopulationNone.
            // RoutingObjectServices.Get itself returns null when its mode is None.
            if (_RoutingObjectServices != null)
            {
                subProcessDC.RoutingObject = _RoutingObjectServices.Get(subProcess.cf_bp_steps, subProcess.cf_bp_transitions,subProcess.cf_bp_non_executables, subProcess.cf_bp_task_reminders);
            }

            return subProcessDC;
        }

        /// <summary>
        /// Always returns a one-element list. The start event is the first step that is neither
        /// deleted nor inactive and whose type is "startEvent". With no such step the mode is None;
        /// otherwise sub-type "none" gives Manual, "message" gives Form, and any other sub-type
        /// gives Auto.
        /// </summary>
        List<ProcessStartMode> GetStartModes(cf_bp_processes process, UrlHelper urlHelper)
        {
            cf_bp_steps startEvent = process.cf_bp_steps.Where(st => st.is_deleted != 1 && st.is_inactive != 1 && st.step_type == "startEvent").FirstOrDefault();
            List<ProcessStartMode> modeList = new List<ProcessStartMode>();

            ProcessStartMode mode = null;
            if (startEvent == null)
            {
                mode = new ProcessStartMode() { Mode = "None" };
            }
            else if (startEvent.step_type != "startEvent")
            {
                mode = new ProcessStartMode() { Mode = "Manual" };
            }
            else if (startEvent.step_sub_type == "none")
            {
                mode = new ProcessStartMode() { Mode = "Manual" };
            }
            else if (startEvent.step_sub_type == "message")
            {
                mode = new ProcessStartMode() { Mode = "Form" };
            }
            else
            {
                mode = new ProcessStartMode() { Mode = "Auto" };
            }

            // Dereferences process.cf_business_processes, so the related business-process row must
            // be loaded and non-null.
            mode.Thumbnail = GetAbosulteUrlForThumbnail(urlHelper, mode.Mode, process.bp_id, process.cf_business_processes.date_updated);
            modeList.Add(mode);
            return modeList;
        }

        /// <summary>
        /// Builds the result by prefixing the request host to a route path. Only Form mode with a
        /// bpId above zero gets the specific Thumbnail route, carrying the id and the update time
        /// in ticks ("0" when the time is null). For example, Form with bpId 42 yields the
        /// Thumbnail route with id 42, while Form with bpId 0, or any other mode, yields
        /// DefaultThumbnail.
        /// </summary>
        private string GetAbosulteUrlForThumbnail(UrlHelper urlHelper, string mode, int? bpId, DateTime? updatedAt)
        {            
            string url = QuaraZo.CommonUtils.GetHostHelper.GetHost(FormsAppContext.Current, urlHelper.Request); 
            string thumbnailUrl = urlHelper.Route("DefaultThumbnail", new { controller = "File", action = "GetDefaultThumbnail" });
            if (mode == "Form" && bpId.HasValue && bpId.Value > 0)
            {
                // The ticks value makes the URL change whenever date_updated changes.
                thumbnailUrl = urlHelper.Route("Thumbnail", new { controller = "File", action = "GetThumbnail", id = bpId.Value, lastUpdatedTicks = updatedAt != null? updatedAt.Value.Ticks.ToString() : "0" });
            }

            return url + thumbnailUrl;
        }


        /// <summary>
        /// Maps the stored sub-process code to its API name after trimming. For example, " esp "
        /// gives "eventSubProcess" and "isp" gives "inlineSubProcess". A null or empty code throws
        /// ArgumentNullException, and any other code throws ArgumentException.
        /// </summary>
        string GetSubProcessType(string internalType)
        {
            if (string.IsNullOrEmpty(internalType))
            {
                throw new ArgumentNullException("internalType");
            }

            switch (internalType.Trim())
            {
                case "isp":
                    return "inlineSubProcess";
                case "esp":
                    return "eventSubProcess";
                default:
                    throw new ArgumentException("Invalid subprocess type:" + internalType);
            }
        }
    }
}
