namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Saves the changes made through an application context's database context as one unit.
    /// </summary>
    public interface IUnitOfWork
    {
        /// <summary>
        /// Saves the pending changes.
        /// </summary>
        void Commit();

        /// <summary>
        /// Saves the pending changes, retrying up to the given number of times when another writer changed
        /// the same rows first (the values in the database win).
        /// </summary>
        void Commit(int retries);
    }
}
