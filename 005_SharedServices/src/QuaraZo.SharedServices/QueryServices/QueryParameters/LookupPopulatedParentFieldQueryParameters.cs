namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public interface ILookupPopulatedParentFieldQueryParameters : IApiQueryParameters
    {
    }

    /// <summary>
    /// Field selection of the parent and populated fields of a lookup rule.
    /// </summary>
    public class LookupPopulatedParentFieldQueryParameters : DCFieldsSelectorBase, ILookupPopulatedParentFieldQueryParameters
    {
        public LookupPopulatedParentFieldQueryParameters(string lookupPopulatedParentFields)
        {
            _FieldArrayStr = lookupPopulatedParentFields;
        }
    }
}
