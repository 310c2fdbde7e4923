namespace QuaraZo.EntityModels
{
    /// <summary>
    /// An application context that holds the database context of the current request or operation.
    /// </summary>
    public interface IEntityContext
    {
        /// <summary>
        /// The database context of this application context; made on first use. The caller does not dispose it.
        /// </summary>
        FormsEntities GetPersistenceContext();
    }
}
