using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// An application context: it holds the database context of the current request or operation, saves its
    /// changes, and hands out the repositories that work over it.
    /// </summary>
    public interface IEntityContext
    {
        /// <summary>
        /// The database context of this application context; made on first use. The caller does not dispose it.
        /// </summary>
        FormsEntities GetPersistenceContext();

        /// <summary>Opens a new database context (after <see cref="ClearPersistenceContext"/>).</summary>
        void InitializePersistenceContext();

        /// <summary>Drops the database context with every object it tracks; the next use opens a new one.</summary>
        void ClearPersistenceContext();

        /// <summary>Saves the pending changes.</summary>
        void Commit();

        /// <summary>
        /// Saves the pending changes, retrying up to <paramref name="retries"/> times when another writer changed
        /// the same rows first (the rows are reloaded: the database's values win).
        /// </summary>
        void Commit(int retries);

        /// <summary>Saves the pending changes; false, with the conflicting rows reloaded, when another writer changed them first.</summary>
        bool TryCommit();

        /// <summary>
        /// Saves the pending changes; false when another writer changed the rows first, in which case
        /// <paramref name="modelToRefresh"/> (when it is an entity of this context) is reloaded from the database.
        /// </summary>
        bool TryCommit<T>(T modelToRefresh);

        IBusinessProcessRepository BusinessProcessRepository { get; }

        IFormRepository FormRepository { get; }

        IUserRepository UserRepository { get; }
    }
}
