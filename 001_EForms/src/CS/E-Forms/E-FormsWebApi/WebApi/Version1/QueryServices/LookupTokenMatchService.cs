/*
 * Turns lookup token entities into LookupTokenMatchDC contracts, filling only the fields selected
 * by its query parameters. The parameters come either from the lookup rule service, which passes
 * its token subset, or from a field list string. Get walks the tokens in the order given, and
 * ConvertToDataContract copies each selected property.
 */
using QuaraZo.EntityModels;
using SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Principal;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class LookupTokenMatchService : ApiQueryServices
    {
        private ILookupTokenMatchQueryParameters _LookupTokenMatchQueryParameters;

        /// <summary>
        /// Cache for the selector, filled on first use from the parameters object, which also
        /// serves as the IFieldsSelector.
        /// </summary>
        IFieldsSelector _fieldSelector = null;
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _LookupTokenMatchQueryParameters != null)
                {
                    _fieldSelector = _LookupTokenMatchQueryParameters;
                }

                return _fieldSelector;
            }
        }

        public LookupTokenMatchService(ILookupTokenMatchQueryParameters parmas)
        {
            _LookupTokenMatchQueryParameters = parmas;
        }

        public LookupTokenMatchService(string lookupTokenMatchFields)
        {
            _LookupTokenMatchQueryParameters = new LookupTokenMatchQueryParameters(
                 lookupTokenMatchFields);
        }

        /// <summary>
        /// A null input gives null, and an empty sequence gives an empty list. No sorting is done
        /// here, so the contracts follow the order of the input.
        /// </summary>
        public LookupTokenMatchDCList Get(IEnumerable<cf_lookup_tokens> tokenList)
        {
            if (tokenList == null)
            {
                return null;
            }

            LookupTokenMatchDCList lookupTokenMatchDCs = new LookupTokenMatchDCList();
            foreach (var t in tokenList)
            {
                lookupTokenMatchDCs.Add(ConvertToDataContract(t));
            }
            return lookupTokenMatchDCs;
        }

        public LookupTokenMatchDC ConvertToDataContract(cf_lookup_tokens lookupToken)
        {
            if (lookupToken == null)
            {
                return null;
            }

            LookupTokenMatchDC dc = new LookupTokenMatchDC();

            // Token receives the raw token_type value. Each property is copied only if selected;
            // the others keep their type defaults.
            if (_FieldSelector.IsSelected(() => dc.Token)) dc.Token = lookupToken.token_type;
            if (_FieldSelector.IsSelected(() => dc.ExternalColumn)) dc.ExternalColumn = lookupToken.external_datasource_column;
            if (_FieldSelector.IsSelected(() => dc.Position)) dc.Position = lookupToken.position;
            if (_FieldSelector.IsSelected(() => dc.IsTrigger)) dc.IsTrigger = lookupToken.is_trigger;

            return dc;
        }
    }
}
