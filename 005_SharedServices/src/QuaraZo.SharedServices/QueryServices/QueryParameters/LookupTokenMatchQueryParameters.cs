namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public interface ILookupTokenMatchQueryParameters : IApiQueryParameters
    {
    }

    /// <summary>
    /// Field selection of the token matches of a lookup rule.
    /// </summary>
    public class LookupTokenMatchQueryParameters : DCFieldsSelectorBase, ILookupTokenMatchQueryParameters
    {
        public LookupTokenMatchQueryParameters(string lookupTokenMatchFields)
        {
            _FieldArrayStr = lookupTokenMatchFields;
        }
    }
}
