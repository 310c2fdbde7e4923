/*
 * Converts lookup rule entities into LookupRuleDC data contracts, copying only the scalar fields
 * that the caller's query parameters select. The rule parameters are either passed in or built
 * from five request strings. Construction then creates three child services, each from its own
 * subset of those parameters: one for the external datasource, one for populated parent field
 * mappings and one for token matches. Get sorts rules by position and hands each one to
 * ConvertToDataContract, which fills the selected fields and passes nested collections to the
 * child services.
 */
using QuaraZo.EntityModels;
using SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class LookupRuleServices : ApiQueryServices
    {
        private ILookupRuleQueryParameters _LookupRuleQueryParameters;
        private ExternalDatabaseServices _ExternalDatabaseServices;
        private LookupPopulatedParentFieldService _LookupPopulatedParentFieldService;
        private LookupTokenMatchService _LookupTokenMatchService;

        /// <summary>
        /// Cache for the selector. The getter fills it from the rule parameters object on first
        /// use, because that object is itself the IFieldsSelector.
        /// </summary>
        IFieldsSelector _fieldSelector = null;
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _LookupRuleQueryParameters != null)
                {
                    _fieldSelector = _LookupRuleQueryParameters;
                }

                return _fieldSelector;
            }
        }

        /// <summary>
        /// The caller's parameters are kept as given, and the child services are derived from them
        /// straight away.
        /// </summary>
        public LookupRuleServices(ILookupRuleQueryParameters lookupRuleQueryParameters)
        {
            _LookupRuleQueryParameters = lookupRuleQueryParameters;

            InitialSubServices();
        }

        /// <summary>
        /// Builds the parameters from raw strings for mode, rule fields, database fields, token
        /// fields and populated parent fields. It then creates the child services in the same way
        /// as the other constructor.
        /// </summary>
        public LookupRuleServices(string lookupRuleMode, string lookupRuleFields, string dbFields, string tokenFields, string populatedParentFields)
        {
            _LookupRuleQueryParameters = new LookupRuleQueryParameters(
                lookupRuleMode,
                lookupRuleFields,
                dbFields,
                tokenFields,
                populatedParentFields);

            InitialSubServices();
        }

        /// <summary>
        /// Each child service gets its own parameter subset from the rule parameters. When the
        /// parameters are null, no child service is created, so ConvertToDataContract leaves
        /// ExternalDatabase, TokenMatches and PopulatedParentFieldList unset.
        /// </summary>
        protected void InitialSubServices()
        {
            if (_LookupRuleQueryParameters != null)
            {
                _ExternalDatabaseServices = new ExternalDatabaseServices(_LookupRuleQueryParameters.ExternalDatabaseQueryParameters);
                _LookupPopulatedParentFieldService = new LookupPopulatedParentFieldService(_LookupRuleQueryParameters.LookupPopulatedParentFieldQueryParameters);
                _LookupTokenMatchService = new LookupTokenMatchService(_LookupRuleQueryParameters.LookupTokenMatchQueryParameters);
            }
        }

        public override bool IsPopulationNone
        {
            get
            {
                return _LookupRuleQueryParameters.LookupRulePopulationMode == LookupRuleListingMode.NONE;
            }
        }

        /// <summary>
        /// Returns null for a null sequence or when the population mode is NONE. Otherwise it
        /// returns one contract per rule in ascending position. OrderBy is stable, so rules that
        /// share a position keep their input order; for example, positions 2, 1, 2 give the 1
        /// first, then both 2s in their listed order.
        /// </summary>
        public LookupRuleDCList Get(System.Collections.Generic.IEnumerable<cf_lookup_rules> rules)
        {
            if (rules == null)
            {
                return null;
            }

            // This mode check is skipped when the parameters are null, so conversion still runs in
            // that case.
            if (_LookupRuleQueryParameters != null && _LookupRuleQueryParameters.LookupRulePopulationMode == LookupRuleListingMode.NONE)
            {
                return null;
            }

            LookupRuleDCList ruleDCs = new LookupRuleDCList();
            foreach (var r in rules.OrderBy(r => r.position))
            {
                ruleDCs.Add(ConvertToDataContract(r));
            }
            return ruleDCs;
        }

        /// <summary>
        /// A null rule gives null. Otherwise a new contract is filled from the rule and its related
        /// datasource, token and column mapping collections.
        /// </summary>
        public LookupRuleDC ConvertToDataContract(cf_lookup_rules rule)
        {
            if (rule == null)
            {
                return null;
            }

            LookupRuleDC dc = new LookupRuleDC();

            // Nested objects and collections are filled whenever their child service exists,
            // regardless of the field selector. Only the scalar properties below are gated by
            // IsSelected.
            if (_ExternalDatabaseServices != null)
            {
                dc.ExternalDatabase = _ExternalDatabaseServices.ConvertToDataContract(rule.cf_external_datasources);
            }

            if (_FieldSelector.IsSelected(() => dc.CreatedBy)) dc.CreatedBy = rule.created_by;
            if (_FieldSelector.IsSelected(() => dc.DateCreated)) dc.DateCreated = rule.date_created;
            if (_FieldSelector.IsSelected(() => dc.LookupRuleID)) dc.LookupRuleID = rule.lookup_rule_id;
            if (_LookupTokenMatchService != null)
            {
                // Tokens whose token_type equals "S" are left out. Given one token of type S and
                // one of type T, only the T token reaches the match service.
                dc.TokenMatches = _LookupTokenMatchService.Get(rule.cf_lookup_tokens.Where(t => t.token_type != "S"));
            }
            if (_LookupPopulatedParentFieldService != null)
            {
                // Column mappings are passed in ascending position, so the populated parent field
                // list follows mapping position and not storage order.
                dc.PopulatedParentFieldList = _LookupPopulatedParentFieldService.Get(rule.cf_field_column_mapping.OrderBy(m => m.position));
            }
            // Properties that are not selected keep their type defaults in the returned contract.
            if (_FieldSelector.IsSelected(() => dc.Position)) dc.Position = rule.position;
            if (_FieldSelector.IsSelected(() => dc.SortBy)) dc.SortBy = rule.sort_by;
            if (_FieldSelector.IsSelected(() => dc.IsSortAscending)) dc.IsSortAscending = rule.IsSortAscending;
            if (_FieldSelector.IsSelected(() => dc.IsAutoFillHidden)) dc.IsAutoFillHidden = rule.IsAutoFillHidden;
            if (_FieldSelector.IsSelected(() => dc.IsDisabled)) dc.IsDisabled = rule.IsDisabled;

            return dc;
        }
    }
}
