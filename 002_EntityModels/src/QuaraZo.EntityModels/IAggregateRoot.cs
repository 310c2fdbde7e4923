namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Marks an entity that the repositories and query objects load and store as a whole.
    /// </summary>
    public interface IAggregateRoot
    {
    }
}
