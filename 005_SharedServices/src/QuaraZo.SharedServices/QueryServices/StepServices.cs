using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.Routing;
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using WebCommonCtrls;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class StepServices:IApiQueryServices
    {
        InstanceQueryObject _InstanceQueryObject;
        InstancePreLoadingComponents _InstancePreLoadingMode;

        IStepQueryParameters _InstanceQueryParameters;
        
        IFieldsSelector _fieldSelector;

        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _InstanceQueryParameters != null)
                {
                    _fieldSelector = (IFieldsSelector)_InstanceQueryParameters;
                }
                return _fieldSelector;
            }
        }

        public StepServices(IStepQueryParameters param)
        {
            _InstanceQueryParameters = param;
        }

        /// <summary>
        /// Creates an instance of StepServices using the specified mode of listing and fields to be returned.
        /// </summary>
        /// <param name="stepMode"> Enumerable StepListingMode value of "listing", "latest", "all" or "none". "None" means
        /// the Step Queryable property should return null for no step data</param>
        /// <param name="step_fields">Comma seperated string of fields to be listed.  The query service layer will try to optimize 
        /// the query as much as possible, by eliminating joins that are not required based on the fields specified. 
        /// </param>
        public StepServices(string stepMode, string step_fields)
        {
            _InstanceQueryObject = new InstanceQueryObject();
            _InstanceQueryParameters = new StepQueryParameters(stepMode, step_fields);
        }

        protected void InitializePreLoadingMode()
        {
        }

        /// <summary>
        /// Get a Step DataContract given a WorkerInstance database entity
        /// </summary>
        /// <param name="wi"></param>
        public StepDC Get(IWebApiContext webApiContext, cf_bp_worker_instances wi)
        {
            return this.ConvertToDataContract(webApiContext, wi.cf_bp_steps);
        }

        /// <summary>
        /// Get a Step DataContract given a WorkerInstanceHistory database entity
        /// </summary>
        /// <param name="wih"></param>
        public StepDC Get(IWebApiContext webApiContext, cf_bp_worker_instance_history wih)
        {
            return this.ConvertToDataContract(webApiContext, wih.cf_bp_steps);
        }

        /// <summary>
        /// Get the top most step data contract using the Step database entity
        /// </summary>
        /// <param name="cf_s"></param>
        public StepDC Get(IWebApiContext webApiContext, cf_bp_steps cf_s)
        {
            return this.ConvertToDataContract(webApiContext, cf_s);
        }

        /// <summary>
        /// Converts steps to Step datacontract
        /// </summary>
        /// <param name="cf_s"></param>
        protected virtual StepDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_steps cf_s)
        {
            //create new step object
            StepDC step = new StepDC();


            //variables 
            if (_FieldSelector.IsSelected(() => step.ProcessId))
            {
                step.ProcessId = cf_s.process_id;
            }
            if (_FieldSelector.IsSelected(() => step.Id))
            {
                step.Id = cf_s.step_id;
            }
            if (_FieldSelector.IsSelected(() => step.IsFirstStep))
            {
                step.IsFirstStep = cf_s.IsFirstStep;
            }
            step.DefinitionJson = (_FieldSelector.IsSelected(() => step.DefinitionJson)) ? cf_s.definition_json : "__NA";
            step.StepType = (_FieldSelector.IsSelected(() => step.StepType)) ? cf_s.step_type : "__NA";
            step.StepSubType = (_FieldSelector.IsSelected(() => step.StepSubType)) ? cf_s.step_sub_type : "__NA";

            //get the step name.  If the name is empty, try to get it from the definition json
            var cf_s_name = cf_s.name;
            if (string.IsNullOrEmpty(cf_s.name))
            {
                //get name from definition json
                try
                {
                    IJsonSerialization jsonSerializer = new DataContractJsonSerialization();
                    var step_routing = (RoutingObject)jsonSerializer.DeserializeObject(typeof(RoutingObject), cf_s.definition_json);

                    if (step_routing != null)
                    {
                        cf_s_name = step_routing.Name;
                    }
                }
                catch (Exception)
                {

                }
            }
            step.Name = (_FieldSelector.IsSelected(() => step.Name)) ? cf_s_name : "__NA";


            if (_FieldSelector.IsSelected(() => step.IsInactive))
            {
                step.IsInactive = cf_s.IsInactive;
            }
            if (_FieldSelector.IsSelected(() => step.IsDeleted))
            {
                step.IsDeleted = cf_s.IsDeleted;
            }
            step.StyleJson = (_FieldSelector.IsSelected(() => step.StyleJson)) ? cf_s.style_json : "__NA";
            if (_FieldSelector.IsSelected(() => step.SubProcessId))
            {
                step.SubProcessId = cf_s.process_id;
            }
            if (_FieldSelector.IsSelected(() => step.AssociatedForm))
            {
                if (cf_s.cf_bp_step_form_mapping != null && cf_s.cf_bp_step_form_mapping.cf_forms != null)
                {
                    step.AssociatedForm = cf_s.cf_bp_step_form_mapping.cf_forms.form_id;
                }
                else
                {
                    step.AssociatedForm = default(int);
                }
            }

            return step;
        }

        public StepDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, string sort, string filterByName, string lastQueryTime)
        {
            StepDCListResponse results = new StepDCListResponse()
            {
            };

            return results;
        }

        /// <summary>
        /// Gets the filter criteria for querying cf_bp_main_instances steps.  No filter is applied, so null is returned.
        /// </summary>
        protected Expression<Func<cf_bp_main_instances, bool>> GetFilterCriteria(IEntityContext appContext, string filterByName, LfFormsUser currentLogonUser, string lastQueryTime)
        {
            Expression<Func<cf_bp_main_instances, bool>> filter_by_name_expression = null;
            
            return filter_by_name_expression;
        }
    }
}
