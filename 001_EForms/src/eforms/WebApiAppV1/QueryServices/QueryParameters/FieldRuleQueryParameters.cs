/*
 * Turns a field-rule listing mode string into an enum, matched case-insensitively; an unparsable
 * or null string leaves the mode at the enum's default. Unlike the sibling parameter classes it
 * takes no field list.
 */
using System;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class FieldRuleQueryParameters : DCFieldsSelectorBase, IFieldRuleQueryParameters, IApiQueryParameters
    {
        FieldRuleListingMode _FieldRulePopulationMode;

        public FieldRuleListingMode FieldRulePopulationMode
        {
            get { return _FieldRulePopulationMode; }
        }

        public FieldRuleQueryParameters()
        {
        }

        public FieldRuleQueryParameters(string fieldRuleMode)
            : this()
        {
            this.Initialize(fieldRuleMode);
        }

        public void Initialize(string fieldRuleMode)
        {
            Enum.TryParse(fieldRuleMode, ignoreCase: true, result: out _FieldRulePopulationMode);
        }
    }
}
