/*
 * Maps a cf_bp_transitions entity to a TransitionDC and copies only the fields that the caller's
 * query parameters select. Either constructor supplies the ITransitionQueryParameters. The
 * _FieldSelector getter then reuses that same object as the field selector, and IsPopulationNone
 * reads its listing mode. Get is the public entry point and passes the work to the overridable
 * ConvertToDataContract.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using System.Linq.Expressions;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class TransitionServices : ApiQueryServices
    {
        #region properties

        InstanceQueryObject _InstanceQueryObject;
        ITransitionQueryParameters _InstanceQueryParameters;
        IFieldsSelector _fieldSelector;
        /// <summary>
        /// Points the selector at the query parameters object on its first read and keeps it after
        /// that. While no parameters are set it returns null, and the next read tries again.
        /// </summary>
        protected IFieldsSelector _FieldSelector {
            get {
                if ( this._fieldSelector == null && null != this._InstanceQueryParameters) {
                    this._fieldSelector = _InstanceQueryParameters;
                }

                return this._fieldSelector;
            }
        }
        #endregion properties

        #region constructor

        public TransitionServices(ITransitionQueryParameters param) {
            this._InstanceQueryParameters = param;
        }

        /// <summary>
        /// Parses nothing itself: both strings go straight to TransitionQueryParameters, which sets
        /// the listing mode and the selected fields.
        /// </summary>
        public TransitionServices(string transitionMode, string transition_fields)
        {
            _InstanceQueryObject = new InstanceQueryObject();
            _InstanceQueryParameters = new TransitionQueryParameters(transitionMode, transition_fields);
        }
        #endregion

        /// <summary>
        /// True only when the parameters' TransitionPopulationMode equals
        /// TransitionListingMode.None.
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return _InstanceQueryParameters.TransitionPopulationMode == TransitionListingMode.None;
            }
        }

        public TransitionDC Get(IWebApiContext webApiContext, cf_bp_transitions cf_t)
        { 
            return ConvertToDataContract(webApiContext, cf_t);
        }
        #region private methods

        /// <summary>
        /// Each field is tested with a lambda that names the TransitionDC property, so the selector
        /// decides property by property. Unselected numeric and bool fields stay as the new
        /// TransitionDC holds them, while unselected Name, DefinitionJson and StyleJson are set to
        /// the "__NA" marker.
        /// </summary>
        protected virtual TransitionDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_transitions cf_t)
        {
            TransitionDC transition = new TransitionDC();

            if (_FieldSelector.IsSelected<int>(() => transition.ProcessId))
            {
                transition.ProcessId = cf_t.process_id;
            }  

            if (_FieldSelector.IsSelected<int>(() => transition.SourceStepId))
            {
                transition.SourceStepId = cf_t.source_step_id;
            }

            if (_FieldSelector.IsSelected<int>(() => transition.TargetStepId))
            {
                transition.TargetStepId = cf_t.target_step_id;
            }

            // String fields get an explicit marker instead of staying unset, so an unselected Name
            // reads "__NA" and not the entity's name.
            transition.Name = _FieldSelector.IsSelected<string>(() => transition.Name) ? cf_t.name : "__NA";
            
            if (_FieldSelector.IsSelected<bool>(() => transition.IsDefault))
            {
                transition.IsDefault = cf_t.IsDefault;
            }

            transition.DefinitionJson = _FieldSelector.IsSelected<string>(() => transition.DefinitionJson) ? cf_t.definition_json : "__NA";
            transition.StyleJson = _FieldSelector.IsSelected<string>(() => transition.StyleJson) ? cf_t.style_json : "__NA";

            // The contract's FormulaId comes from the entity's dataset_typed_formula_id column and
            // may be null.
            if (_FieldSelector.IsSelected<int?>(() => transition.FormulaId))
            {
                transition.FormulaId = cf_t.dataset_typed_formula_id;
            }

            if (_FieldSelector.IsSelected<int>(() => transition.Priority))
            {
                // Convert.ToInt32 turns the stored priority into a number: a stored "3" becomes 3.
                transition.Priority = System.Convert.ToInt32(cf_t.priority); // the data model keeps it as the text the routing engine orders by
            }

            return transition;
        }
        #endregion private methods

    }
}
