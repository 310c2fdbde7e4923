/*
 * Turns a step listing mode string and a field list into query parameters, keeping the field list
 * only when the parsed mode is not NONE.
 */
using System;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public class StepQueryParameters : DCFieldsSelectorBase, IStepQueryParameters, IApiQueryParameters
    {
        private StepListingMode _StepMode;

        private StepQueryParameters()
        {
        }

        public StepListingMode StepPopulationMode
        {
            get { return _StepMode; }
        }

        public StepQueryParameters(string stepMode, string step_fields)
            : this()
        {
            this.Initialize(stepMode, step_fields);
        }

        public void Initialize(string stepMode, string step_fields)
        {
            // Parsing ignores case; null or unparsable text leaves the enum's zero value because
            // the false result is not checked.
            Enum.TryParse(stepMode, ignoreCase: true, result: out _StepMode);

            if (_StepMode != StepListingMode.NONE)
            {
                _FieldArrayStr = step_fields;
            }
        }
    }
}
