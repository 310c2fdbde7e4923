/*
 * Turns process request strings into a tree of nested query parameters. Initialize parses the
 * process mode and, unless it is NONE, stores the process and subprocess field lists and builds
 * routing-object, attribute, form, milestone, swimming-lane and non-executable parameters from the
 * matching strings. On first access, PreLoadingComponents reads that tree to choose which related
 * components to preload, and caches the result. The subprocess field list is split into an array
 * through GetFieldsRequested on first read and cached as well.
 */
using QuaraZo.EntityModels.QueryObjects;
using System;
using System.Collections.Generic;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class ProcessQueryParameters : DCFieldsSelectorBase, IProcessQueryParameters
    {
        /// <summary>
        /// Set only by Initialize; exposed as ProcessPopulationMode.
        /// </summary>
        private ProcessListingMode _ProcessRequestingMode;
        /// <summary>
        /// Built on the first read of PreLoadingComponents and then reused.
        /// </summary>
        QuaraZo.EntityModels.QueryObjects.ProcessPreLoadingComponents _PreLoadingComponents;
        
        public ProcessListingMode ProcessPopulationMode { get { return _ProcessRequestingMode; } }

        public IRoutingObjectQueryParameters RoutingObjectQueryParameters { get; set; }
        public IAttributeQueryParameters AttributeQueryParameters { get; set; }
        public IFormQueryParameters FormQueryParameters { get; set; }
        public IMilestoneQueryParameters MilestoneQueryParameters { get; set; }
        public ISwimmingLaneQueryParameters SwimmingLaneQueryParameters { get; set; }
        public INonExecutableQueryParameters NonExecutableQueryParameters { get; set; }

      public ProcessPreLoadingComponents PreLoadingComponents {
            get  {
                // Needs a non-null process field list and all nested parameters, which exist only
                // after Initialize has run with a mode other than NONE. Otherwise the calls below
                // throw on null.
                if (_PreLoadingComponents == null)
                {
                    _PreLoadingComponents = new ProcessPreLoadingComponents();
                
                    _PreLoadingComponents.Components = new List<ProcessComponents>();
                    // This is a case-insensitive substring test. Example: process fields
                    // "id,StartMode" match, so Steps is preloaded.
                    if (this._FieldArrayStr.IndexOf("startMode",StringComparison.OrdinalIgnoreCase) != -1) {//preload the process begin step if it's being queried
                        _PreLoadingComponents.Components.Add(ProcessComponents.Steps);
                    }
                    // Components are added in a fixed order: Steps, RoutingObjects, Forms,
                    // Attributes.
                    if (this.RoutingObjectQueryParameters.RoutingObjectPopulationMode != RoutingObjectListingMode.NONE) {
                        _PreLoadingComponents.Components.Add(ProcessComponents.RoutingObjects);
                    }
                    if (this.FormQueryParameters.FormPopulationMode != FormListingMode.NONE) {
                        _PreLoadingComponents.Components.Add(ProcessComponents.Forms);
                        // This reuses the form parameters' own lazily built object, which is
                        // cached there as well.
                        _PreLoadingComponents.FormPreLoading = this.FormQueryParameters.PreLoadingComponents;
                    }
                    if (this.AttributeQueryParameters.AttributePopulationMode != AttributeListingMode.NONE)
                        _PreLoadingComponents.Components.Add(ProcessComponents.Attributes);
                }
                return _PreLoadingComponents; 
            }
        }

        public ProcessQueryParameters() : base()
        {
        }

        public ProcessQueryParameters(string processMode, string process_fields, string subProcess_fields, string routingObjectMode, string step_fields, string transition_fields, string attributeMode, string attribute_fields, string formMode, string form_fields, string fieldMode, string field_fields, string fieldRuleMode, string variableMode, string variable_fields, string stageMode, string stage_fields, string laneMode, string lane_fields, string nonExecutableMode, string non_executable_fields) :this()
        {
            this.Initialize(processMode, process_fields,  subProcess_fields, routingObjectMode, step_fields,  transition_fields, attributeMode,  attribute_fields,  formMode,  form_fields, fieldMode,  field_fields, fieldRuleMode, variableMode, variable_fields, stageMode, stage_fields, laneMode, lane_fields, nonExecutableMode, non_executable_fields);
        }


        /// <summary>
        /// Set only in Initialize, and only when the process mode is not NONE.
        /// </summary>
        string _SubProcessFieldArrayStr;
        string[] _SubProcessFieldArray;
        /// <summary>
        /// On first read, the stored string is split through GetFieldsRequested and the array is
        /// cached. Assigning null through the setter makes the next read parse the string again.
        /// </summary>
        public string[] _SubProcessFieldArrayToPopulate
        {
            get
            {
                if (_SubProcessFieldArray ==null)
                    _SubProcessFieldArray =  GetFieldsRequested(_SubProcessFieldArrayStr );
                return _SubProcessFieldArray;
            }
            set
            {
                _SubProcessFieldArray = value;
            }
        }

        public void Initialize(string processMode, string process_fields, string subProcess_fields, string routingObjectMode, string step_fields, string transition_fields, string attributeMode, string attribute_fields, string formMode, string form_fields, string fieldMode,  string field_fields,  string fieldRuleMode, string variableMode, string variable_fields, string stageMode, string stage_fields, string laneMode, string lane_fields, string nonExecutableMode, string non_executable_fields) {

            // Case is ignored; a string that can't be parsed leaves the mode at the enum's default
            // value.
            Enum.TryParse<ProcessListingMode>(processMode, true, out _ProcessRequestingMode);
            if (_ProcessRequestingMode != ProcessListingMode.NONE)
            {
                _FieldArrayStr= process_fields;
                _SubProcessFieldArrayStr = subProcess_fields;
                this.RoutingObjectQueryParameters = new RoutingObjectQueryParameters(routingObjectMode, step_fields, transition_fields);
                this.AttributeQueryParameters = new AttributeQueryParameters(attributeMode, attribute_fields, variableMode,variable_fields);

                // The five-string overload is used, so nested forms get field and field-rule
                // parameters but no attribute, lookup-rule or theme parameters.
                this.FormQueryParameters = new FormQueryParameters(formMode, form_fields, fieldMode, field_fields, fieldRuleMode);
                this.MilestoneQueryParameters = new MilestoneQueryParameters(stageMode, stage_fields);
                this.SwimmingLaneQueryParameters = new SwimmingLaneQueryParameters(laneMode, lane_fields);
                this.NonExecutableQueryParameters = new NonExecutableQueryParameters(nonExecutableMode, non_executable_fields);
            }

        }
    }
}
