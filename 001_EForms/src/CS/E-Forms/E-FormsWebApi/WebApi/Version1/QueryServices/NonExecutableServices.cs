/*
 * Maps business process non-executable entities to NonExecutableDC contracts, following the
 * listing mode and field selection in the non-executable query parameters. The parameters are
 * either passed in or built from a mode string and a field list string. Get returns null when the
 * mode is NONE. Otherwise it converts each entity in input order, and ConvertToDataContract copies
 * only the selected columns.
 */
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class NonExecutableServices : ApiQueryServices
    {
        private INonExecutableQueryParameters _NonExecutableQueryParameters;

        /// <summary>
        /// Cache for the selector, set on first use from the parameters object, which also serves
        /// as the IFieldsSelector.
        /// </summary>
        IFieldsSelector _fieldSelector = null;
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _NonExecutableQueryParameters != null)
                {
                    _fieldSelector = _NonExecutableQueryParameters;
                }

                return _fieldSelector;
            }
        }

        public NonExecutableServices(INonExecutableQueryParameters NonExecutableQueryParameters)
        {
            _NonExecutableQueryParameters = NonExecutableQueryParameters;
        }

        /// <summary>
        /// Builds the parameters from the raw mode and field list strings.
        /// </summary>
        public NonExecutableServices(
            string nonExecutableMode,
            string non_executable_fields)
        {
            _NonExecutableQueryParameters = new NonExecutableQueryParameters(
               nonExecutableMode, 
               non_executable_fields);
        }

        /// <summary>
        /// True when the non-executable population mode is NONE, which matches the condition under
        /// which Get returns null.
        /// </summary>
        public override bool IsPopulationNone
        {
            get
            {
                return _NonExecutableQueryParameters.NonExecutablePopulationMode == NonExecutableListingMode.NONE;
            }
        }

        #region Convert SQLEntity to Data Contract

        public NonExecutableDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_non_executables cf_n)
        {
            NonExecutableDC nonExecutable = new NonExecutableDC();

            // Each of the four properties is copied only if selected, and unselected ones stay at
            // their defaults. The definition and style JSON strings are passed through as stored,
            // without being parsed.
            if (_FieldSelector.IsSelected(() => nonExecutable.ProcessId)) nonExecutable.ProcessId = cf_n.process_id;
            if (_FieldSelector.IsSelected(() => nonExecutable.ObjectId)) nonExecutable.ObjectId = cf_n.object_id;
            if (_FieldSelector.IsSelected(() => nonExecutable.DefinitionJson)) nonExecutable.DefinitionJson = cf_n.definition_json;
            if (_FieldSelector.IsSelected(() => nonExecutable.StyleJson)) nonExecutable.StyleJson = cf_n.style_json;
            return nonExecutable;
        }
        #endregion
        /// <summary>
        /// Mode NONE gives null. Otherwise there is one contract per entity, with no sorting, so
        /// the output order matches nonExecutableList.
        /// </summary>
        public NonExecutableDCList Get(IEnumerable<cf_bp_non_executables> nonExecutableList)
        {
            if (_NonExecutableQueryParameters.NonExecutablePopulationMode == NonExecutableListingMode.NONE)
            {
                return null;
            }
            NonExecutableDCList dcs = new NonExecutableDCList();
            foreach (var cf_n in nonExecutableList)
            {
                dcs.Add(ConvertToDataContract(null, cf_n));
            }
            return dcs;
        }

        public NonExecutableDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, string sort, string filterByName, string lastQueryTime)
        {
            NonExecutableDCListResponse dto = new NonExecutableDCListResponse();

            return dto;
        }
    }
}
