/*
 * Turns the many request strings of a business-process query into enums and nested parameters.
 * Initialize stores the business-process field list, parses five mode and filter strings, and
 * hands the rest to a ProcessQueryParameters, which builds the process, routing, attribute, form
 * and other nested parameters. When the parsed access right is neither DATA_ADMIN nor ADMIN, a
 * second ProcessQueryParameters is built from narrowed copies of the strings and exposed as
 * ProcessQueryParametersOfLeastVisibility. PreLoadingComponents is derived from
 * ProcessQueryParameters on first read and then cached, so it must be read only after Initialize
 * has run.
 */
using QuaraZo.EntityModels.QueryObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters {
    public class BusinessProcessQueryParameters : DCFieldsSelectorBase, IBusinessProcessQueryParameters 
    {

        private InstanceSummaryListingMode _InstanceSummaryPopulationMode;
        private TotalCountListingMode _TotalCountPopulationMode;
        private BPAccessRight _BPAccessRight;
        private BPIsActivatedFilter _BPIsActivated;
        private BPOfflineFilter _BPOffline;

        public InstanceSummaryListingMode InstanceSummaryPopulationMode   { get { return _InstanceSummaryPopulationMode; }  }
        public TotalCountListingMode TotalCountPopulationMode { get { return _TotalCountPopulationMode; } }
        public BPIsActivatedFilter BPIsActivatedFilter { get { return _BPIsActivated; } }
        public BPAccessRight BPSecurityLevel { get { return _BPAccessRight; } }
        public BPOfflineFilter BPOfflineFilter { get { return _BPOffline; } }

        public  IProcessQueryParameters ProcessQueryParameters { get; set; }
        public IProcessQueryParameters ProcessQueryParametersOfLeastVisibility { get; set; }

        /// <summary>
        /// Stays null until PreLoadingComponents is first read; after that the same object is
        /// returned on every read.
        /// </summary>
        QuaraZo.EntityModels.QueryObjects.BusinessProcessPreLoadingComponents _PreLoadingComponents;

        public BusinessProcessPreLoadingComponents PreLoadingComponents {
            get { 
                // Reading this requires ProcessQueryParameters to be set, which only Initialize
                // does; the parameterless and access-right constructors leave it null.
                if (_PreLoadingComponents==null) 
                {
                    _PreLoadingComponents = new BusinessProcessPreLoadingComponents();
                    // With a process mode of NONE, the object is returned with Components and
                    // ProcessPreLoading left as its own constructor set them. Otherwise Processes
                    // is the only component added here, and the process-level preload settings are
                    // attached beneath it.
                    if (this.ProcessQueryParameters.ProcessPopulationMode != ProcessListingMode.NONE)
                    {
                        _PreLoadingComponents.Components = new List<BusinessProcessComponents>();
                        _PreLoadingComponents.Components.Add(BusinessProcessComponents.Processes);
                        _PreLoadingComponents.ProcessPreLoading = this.ProcessQueryParameters.PreLoadingComponents;
                    }
                }
                return _PreLoadingComponents; }
        }

        public BusinessProcessQueryParameters() : base()
        {
        }

        /// <summary>
        /// Only the access right is set; every other mode keeps its default, and no nested
        /// parameters are built.
        /// </summary>
        public BusinessProcessQueryParameters(string accessRight) : this()
        {
            // If the string can't be parsed (case is ignored), the access right becomes the enum's
            // default value.
            Enum.TryParse<BPAccessRight>(accessRight, true, out _BPAccessRight);
        }

        public BusinessProcessQueryParameters(string bp_fields, string processMode, string process_fields, string subProcess_fields, string routingObjectMode, string step_fields, string transition_fields, string attributeMode, string attribute_fields, string formMode, string form_fields, string fieldMode, string field_fields, string fieldRuleMode, string instanceSummaryMode, string totalCountMode, string accessRight, string isActivated, string variableMode, string variable_fields, string stageMode, string stage_fields, string laneMode, string lane_fields, string nonExecutableMode, string non_executable_fields, string offline) :this() {
            this.Initialize(bp_fields, processMode, process_fields, subProcess_fields, routingObjectMode, step_fields, transition_fields, attributeMode, attribute_fields, formMode, form_fields, fieldMode, field_fields, fieldRuleMode, instanceSummaryMode, totalCountMode, accessRight, isActivated, variableMode, variable_fields, stageMode, stage_fields, laneMode, lane_fields, nonExecutableMode, non_executable_fields, offline) ;
        }

        public void Initialize(string bp_fields, string processMode, string process_fields, string subProcess_fields, string routingObjectMode, string step_fields, string transition_fields, string attributeMode, string attribute_fields, string formMode, string form_fields, string fieldMode, string field_fields, string fieldRuleMode, string instanceSummaryMode, string totalCountMode , string accessRight, string isActivated, string variableMode, string variable_fields, string stageMode, string stage_fields, string laneMode, string lane_fields, string nonExecutableMode, string non_executable_fields, string offline) {
            // Unlike the nested parameter classes, the business-process field list is stored
            // whatever the modes are.
            _FieldArrayStr= bp_fields;
            // Each of these parses ignores case; a string that can't be parsed leaves that field
            // at its enum's default value.
            Enum.TryParse<InstanceSummaryListingMode>(instanceSummaryMode, true , out _InstanceSummaryPopulationMode);
            Enum.TryParse<TotalCountListingMode>(totalCountMode, true, out _TotalCountPopulationMode);
            Enum.TryParse<BPAccessRight>(accessRight, true, out _BPAccessRight);
            Enum.TryParse<BPIsActivatedFilter >(isActivated, true, out _BPIsActivated);
            Enum.TryParse<BPOfflineFilter>(offline, true, out _BPOffline);
            // The full-visibility parameters are built before the narrowing below. Reassigning the
            // string parameters afterwards changes only the local copies, so this object keeps the
            // caller's original values.
            this.ProcessQueryParameters = new ProcessQueryParameters(  processMode,    process_fields,  subProcess_fields,  routingObjectMode,  step_fields, transition_fields,  attributeMode,  attribute_fields,  formMode,  form_fields,  fieldMode, field_fields,  fieldRuleMode, variableMode, variable_fields, stageMode, stage_fields, laneMode, lane_fields, nonExecutableMode, non_executable_fields);

            // The test uses the parsed enum. An access right that can't be parsed yields the
            // default value, and this branch runs unless that default is DATA_ADMIN or ADMIN.
            if (_BPAccessRight != BPAccessRight.DATA_ADMIN && _BPAccessRight != BPAccessRight.ADMIN)
            {
                //modify the query parameter so that the data returned is appropriate to the user's access level

                //the user is restricted to retrieve top-level processes only
                if (processMode == "all") processMode = "topLevel";

                //the user is restricted from any subprocess information
                subProcess_fields = null;

                //the user is restricted from any routing object
                routingObjectMode = "none";

                //the user is restricted from any attribute
                attributeMode = "none";
                attribute_fields = null;

                //the user is restricted from any form
                formMode = "none";
                form_fields = null;

                //the user is restricted from any field
                fieldMode = "none";
                // Because "none" parses to each NONE member, the restricted ProcessQueryParameters
                // builds no step or transition parameters under routing objects, and its form
                // parameters build no field or field-rule parameters. The step, transition,
                // variable, stage, lane and non-executable strings pass through unchanged.
                field_fields = null;

                //construct a process query parameter
                this.ProcessQueryParametersOfLeastVisibility  = new ProcessQueryParameters( processMode, process_fields, subProcess_fields, routingObjectMode, step_fields, transition_fields, attributeMode, attribute_fields, formMode, form_fields, fieldMode, field_fields, fieldRuleMode, variableMode, variable_fields, stageMode, stage_fields, laneMode, lane_fields, nonExecutableMode, non_executable_fields);
            }

        }
    }
}
