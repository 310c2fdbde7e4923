using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public enum LookupRuleListingMode
    {
        ALL = -1,
        NONE = 0,
        None = NONE
    }

    public interface ILookupRuleQueryParameters : IApiQueryParameters
    {
        LookupRuleListingMode LookupRulePopulationMode { get; }
        IExternalDatabaseQueryParameters ExternalDatabaseQueryParameters { get; }
        ILookupPopulatedParentFieldQueryParameters LookupPopulatedParentFieldQueryParameters { get; }
        ILookupTokenMatchQueryParameters LookupTokenMatchQueryParameters { get; }
    }

    /// <summary>
    /// Mode and field selection of the lookup rules of a form, with the selections of their parts: the external data
    /// source, the token matches and the parent and populated fields.
    /// </summary>
    public class LookupRuleQueryParameters : DCFieldsSelectorBase, ILookupRuleQueryParameters
    {
        private LookupRuleListingMode _LookupRuleMode;

        public LookupRuleListingMode LookupRulePopulationMode
        {
            get
            {
                return _LookupRuleMode;
            }
        }

        public IExternalDatabaseQueryParameters ExternalDatabaseQueryParameters { get; private set; }
        public ILookupPopulatedParentFieldQueryParameters LookupPopulatedParentFieldQueryParameters { get; private set; }
        public ILookupTokenMatchQueryParameters LookupTokenMatchQueryParameters { get; private set; }

        public LookupRuleQueryParameters(string lookupRuleMode, string lookupRuleFields, string dbFields, string tokenFields, string populatedParentFields)
        {
            Enum.TryParse(lookupRuleMode, true, out _LookupRuleMode);
            if (_LookupRuleMode != LookupRuleListingMode.NONE)
            {
                _FieldArrayStr = lookupRuleFields;
            }
            ExternalDatabaseQueryParameters = new ExternalDatabaseQueryParameters(dbFields);
            LookupPopulatedParentFieldQueryParameters = new LookupPopulatedParentFieldQueryParameters(populatedParentFields);
            LookupTokenMatchQueryParameters = new LookupTokenMatchQueryParameters(tokenFields);
        }
    }

    public interface IExternalDatabaseQueryParameters : IApiQueryParameters
    {
    }

    /// <summary>
    /// Field selection of an external data source (a table or stored procedure of an outside database).
    /// </summary>
    public class ExternalDatabaseQueryParameters : DCFieldsSelectorBase, IExternalDatabaseQueryParameters
    {
        public ExternalDatabaseQueryParameters(string dbFields)
        {
            _FieldArrayStr = dbFields;
        }
    }
}
