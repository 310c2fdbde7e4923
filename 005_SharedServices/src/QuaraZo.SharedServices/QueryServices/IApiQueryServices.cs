namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// A query service: answers the Web API's GET requests from the database and converts what it reads into data contracts.
    /// </summary>
    public interface IApiQueryServices
    {
    }
}
