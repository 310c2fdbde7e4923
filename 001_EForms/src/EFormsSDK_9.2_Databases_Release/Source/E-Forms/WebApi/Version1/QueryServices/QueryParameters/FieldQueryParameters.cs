/*
 * Parses a field mode string into FieldListingMode. For any mode but NONE, it keeps the field list
 * and creates lookup parent and populated-field parameters with "all". With NONE, or when only the
 * parameterless constructor runs, neither the field list nor
 * LookupPopulatedParentFieldQueryParameters is touched.
 */
using QuaraZo.EntityModels.QueryObjects;
using System;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class FieldQueryParameters : DCFieldsSelectorBase, IFieldQueryParameters
    {
        private FieldListingMode _FieldPopulationMode;

        public FieldListingMode FieldPopulationMode { get { return _FieldPopulationMode; } }
        public ILookupPopulatedParentFieldQueryParameters LookupPopulatedParentFieldQueryParameters { get; private set; }

        public FieldQueryParameters() { }

        public FieldQueryParameters( string fieldMode, string field_fields) : this()
        {
            this.Initialize(fieldMode, field_fields);
        }

        public void Initialize(  string fieldMode, string field_fields) {
            // Case is ignored. A string that can't be parsed gives the enum's default value, which
            // counts as NONE only if NONE is that default.
            Enum.TryParse<FieldListingMode>(fieldMode, true, out _FieldPopulationMode);

            if (_FieldPopulationMode != FieldListingMode.NONE)
            {
                _FieldArrayStr = field_fields;
                // the parent and populated fields of a lookup field come whole when the field list selects them
                this.LookupPopulatedParentFieldQueryParameters = new LookupPopulatedParentFieldQueryParameters("all");
            }
        }
    }
}
