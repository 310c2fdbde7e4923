namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of an OAuth consumer (column cf_api_oauth.consumer_type): a web application is shown the sign-in page,
    /// any other gets the answer of its sign-in as JSON.
    /// </summary>
    public enum ConsumerType
    {
        Web = 0,
        Other = 1
    }
}
