/*
 * Parses a variable listing mode, case-insensitively, and keeps the variable field list in the
 * inherited selector string only when that mode is not NONE.
 */
using System;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class VariableQueryParameters : DCFieldsSelectorBase, IVariableQueryParameters, IApiQueryParameters
    {
        private VariableListingMode _VariablePopulationMode;

        public VariableListingMode VariablePopulationMode {
            get { return _VariablePopulationMode; }
        }

        /// <summary>
        /// Public, so an instance can be built empty and filled later through Initialize; a mode
        /// that fails to parse stays at the enum default.
        /// </summary>
        public VariableQueryParameters()
        {
        }

        public VariableQueryParameters(string variableMode, string variable_fields)
            : this()
        {
            this.Initialize(variableMode, variable_fields);
        }

        public void Initialize(string variableMode, string variable_fields)
        {
            Enum.TryParse(variableMode, ignoreCase: true, result: out _VariablePopulationMode);

            if (_VariablePopulationMode != VariableListingMode.NONE)
            {
                _FieldArrayStr = variable_fields;
            }
        }
    }
}
