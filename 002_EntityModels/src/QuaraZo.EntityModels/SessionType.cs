namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a web session (column cf_sessions.session_type): a sign-in in the browser, or one that an API
    /// consumer (OAuth/Basic) holds. Each kind has its own per-user session limit.
    /// </summary>
    public enum SessionType
    {
        Normal = 0,
        Api = 1
    }
}
