using QuaraZo.EntityModels;
using SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System.Collections.Generic;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Performs extensionless data handling for Lookup populated parent field queries.
    /// </summary>
    public class LookupPopulatedParentFieldService : ApiQueryServices
    {
        private ILookupPopulatedParentFieldQueryParameters _LookupPopulatedParentFieldQueryParameters;
        private IFieldsSelector _fieldSelector;

        /// <summary>
        /// Returns an IFieldsSelector that will be paired with a DC class in implmentation.
        /// cast to <see cref="LookupPopulatedParentFieldQueryParameters"/> if its LookupPopulatedParentFieldQueryParameters, and the field selection is specified.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            // Resolved lazily from the query parameters and cached after the first use. Stays null
            // when no parameters were given.
            get
            {
                if (_fieldSelector == null && _LookupPopulatedParentFieldQueryParameters != null)
                {
                    // Throws InvalidCastException if the parameters do not also implement
                    // IFieldsSelector.
                    _fieldSelector = (IFieldsSelector)_LookupPopulatedParentFieldQueryParameters;
                }
                return _fieldSelector;
            }
        }

        public LookupPopulatedParentFieldService(ILookupPopulatedParentFieldQueryParameters lookupPopulatedParentFieldQueryParameters)
        {
            this._LookupPopulatedParentFieldQueryParameters = lookupPopulatedParentFieldQueryParameters;

        }
        public LookupPopulatedParentFieldService(string populatedParentFields)
        {
            _LookupPopulatedParentFieldQueryParameters = new LookupPopulatedParentFieldQueryParameters(populatedParentFields);
        }

        /// <summary>
        /// Get list of fields by external database.
        /// </summary>
        /// <param name="mappings">Collection with their column mapping in the external database.</param>
        /// <returns>A list data contract of external data source information of a view or a table for a process.</returns>
        public LookupPopulatedParentFieldDCList Get(IEnumerable<cf_field_column_mapping> mappings)
        {
            // A null collection gives null rather than an empty list.
            if (mappings == null) return null;

            LookupPopulatedParentFieldDCList dclist = new LookupPopulatedParentFieldDCList();

            foreach (var mapping in mappings)
            {
                // A null mapping adds a null entry, so the list length always equals the number of
                // mappings.
                dclist.Add(ConvertToDataContract(mapping));
            }

            return dclist;
        }

        /// <summary>
        /// Converts a column mapping to data contract
        /// </summary>
        /// <param name="mapping">(Lookup_populated_fields, null) or (null, cf_lookup_populated_fields)</param>
        public LookupPopulatedParentFieldDC ConvertToDataContract(cf_field_column_mapping mapping)
        {
            if (mapping == null) return null;

            LookupPopulatedParentFieldDC dc = new LookupPopulatedParentFieldDC();

            // Populated-field mappings fill FieldPopulated, and parent-field mappings fill
            // ParentField and IsTrigger. Any other mapping type only gets the shared properties
            // below.
            if (mapping is cf_lookup_populated_fields)
            {
                // Only selected properties are copied. Unselected ones keep their default values
                // on the data contract.
                if (_FieldSelector.IsSelected(() => dc.FieldPopulated))
                {
                    dc.FieldPopulated = mapping.field_id;
                }
                if (_FieldSelector.IsSelected(() => dc.Position))
                {
                    dc.Position = mapping.position;
                }
            }
            else if (mapping is cf_lookup_parent_fields)
            {
                if (_FieldSelector.IsSelected(() => dc.ParentField))
                {
                    dc.ParentField = mapping.field_id;
                }
                if (_FieldSelector.IsSelected(() => dc.IsTrigger))
                {
                    dc.IsTrigger = (mapping as cf_lookup_parent_fields).IsTrigger;
                }
                if (_FieldSelector.IsSelected(() => dc.Position))
                {
                    dc.Position = mapping.position;
                }
            }

            // These shared properties apply to every mapping type, still subject to selection.
            if (_FieldSelector.IsSelected(() => dc.Id))
            {
                dc.Id = mapping.mapping_id;
            }
            if (_FieldSelector.IsSelected(() => dc.IsColumnTableExpanded))
            {
                dc.IsColumnTableExpanded = mapping.IsColumnTableExpanded;
            }
            if (_FieldSelector.IsSelected(() => dc.ExternalColumn))
            {
                dc.ExternalColumn = mapping.external_datasource_column;
            }
            if (_FieldSelector.IsSelected(() => dc.LookupRuleID))
            {
                dc.LookupRuleID = mapping.lookup_rule_id;
            }

            return dc;
        }

    }
}
