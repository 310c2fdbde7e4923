/*
 * Builds attribute query settings from request strings. The mode string is parsed into
 * AttributeListingMode, ignoring case. The attribute field list is kept only when the mode is not
 * NONE, and a nested VariableQueryParameters is always built from the variable strings. The
 * four-string constructor first runs the parameterless one, which calls Initialize with "all" for
 * every argument, and then calls Initialize again with the caller's values.
 */
using QuaraZo.EntityModels.QueryObjects;
using System;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class AttributeQueryParameters : DCFieldsSelectorBase, IAttributeQueryParameters
    {

        private AttributeListingMode _AttributePopulationMode;
        public IVariableQueryParameters VariableQueryParameters { get; set; }

        public AttributeListingMode AttributePopulationMode { get { return _AttributePopulationMode; } }

        public AttributeQueryParameters() : base()
        {
            Initialize("all", "all", "all","all");
        }

        public AttributeQueryParameters( string attributeMode, string attribute_fields, string variableMode, string variableFields) : this()
        {
            this.Initialize(attributeMode, attribute_fields, variableMode, variableFields);
        }

        public void Initialize(string attributeMode, string attribute_fields, string variableMode, string variableFields) 
        {
            // When the string can't be parsed, TryParse leaves the mode at the enum's default
            // value.
            Enum.TryParse<AttributeListingMode>(attributeMode, true, out _AttributePopulationMode);

            // With NONE, the field list keeps whatever an earlier Initialize call stored.
            if (_AttributePopulationMode != AttributeListingMode.NONE)
            {
                _FieldArrayStr = attribute_fields;
            }
            this.VariableQueryParameters = new VariableQueryParameters(variableMode, variableFields);
        }


    }
}
