namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public interface IBaseProcessQueryParameters : IApiQueryParameters
    {
    }

    /// <summary>
    /// Field selection of the listings of a business process's dashboards and reports.
    /// </summary>
    public class BaseProcessQueryParameters : DCFieldsSelectorBase, IBaseProcessQueryParameters
    {
        public BaseProcessQueryParameters(string fields)
        {
            _FieldArrayStr = fields;
        }
    }
}
