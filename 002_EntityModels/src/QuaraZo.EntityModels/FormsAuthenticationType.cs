namespace QuaraZo.EntityModels
{
    /// <summary>
    /// How the users of a tenant sign in. Stored as a number; the code names none of the values.
    /// </summary>
    public enum FormsAuthenticationType
    {
    }
}
