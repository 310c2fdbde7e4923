namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The parameters a query service is built with: which fields of its data contracts to fill (the field
    /// selection of the request) and the listing modes of each kind of parameters.
    /// </summary>
    public interface IApiQueryParameters : IFieldsSelector
    {
    }
}
