using System;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Class to initialize and wrap the context object used for queries and data model items.
    /// </summary>
    public class EntityContextInstance : IEntityContext, IUnitOfWork, IDisposable
    {
        /// <summary>
        /// Get the current instance of the class available for the entity context used for queries and data model items.
        /// A new instance is returned on every call.
        /// </summary> 
        public static EntityContextInstance Current
        {
            get
            {
                // Each read builds a separate instance with its own context, so two reads never
                // share tracked changes, and the caller must dispose what it gets.
                return new EntityContextInstance();
            }
        }

        // Fields

        /// <summary>
        /// Database context being used for the current request.
        /// </summary>
        private FormsEntities _dbContext = null;

        // Public Methods

        /// <summary>
        /// Get the database context currently being used.
        /// </summary>
        public FormsEntities GetPersistenceContext()
        {
            // If not initialized yet
            if (_dbContext == null)
            {
                InitializePersistenceContext();
            }

            // Important!!  The caller should NOT dispose the context object!
            return this._dbContext;
        }

        /// <summary>
        /// Initialize a new entity context object.
        /// </summary>
        public void InitializePersistenceContext()
        {
            _dbContext = new LFFormsEntities();
        }

        /// <summary>
        /// Dispose the entity context for the current request.
        /// </summary>
        public void TerminatePersistenceContext(bool saveChanges)
        {
            if (_dbContext != null)
            {
                if (saveChanges)
                {
                    // If SaveChanges throws, the Dispose and reset below are skipped, so the
                    // context stays open and still holds its pending changes.
                    _dbContext.SaveChanges();
                }

                _dbContext.Dispose();
                // Resetting to null makes the next GetPersistenceContext create a fresh context.
                _dbContext = null;
            }
        }

        /// <summary>
        /// Drops pending changes without saving them.
        /// </summary>
        public void ClearPersistenceContext()
        {
            if (_dbContext != null)
            {
                _dbContext.Dispose();
            }
            _dbContext = null;
        }

        public void Commit()
        {
            if (_dbContext != null)
            {
                // The context stays open after saving, so later changes can be committed again.
                _dbContext.SaveChanges();
            }   
        }

        public bool TryCommit()
        {
            throw new NotImplementedException();
        }

        public bool TryCommit<T>(T modelToRefresh)
        {
            throw new NotImplementedException();
        }
        
        public void RefreshUsingClientData<T>(T modelToRefresh)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            // Disposing never saves, so unsaved changes are discarded.
            TerminatePersistenceContext(false);
            GC.SuppressFinalize(this);
        }
    }
}
