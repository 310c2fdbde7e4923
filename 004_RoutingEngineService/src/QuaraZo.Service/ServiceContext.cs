using System;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using QuaraZo.EntityModels;
using QuaraZo.Routing;

namespace QuaraZo.Service
{
    /// <summary>
    /// The application context of an operation of the routing engine service: the database context it works
    /// over and the repositories, as <see cref="EntityContext"/> gives them.
    /// </summary>
    public class ServiceContext : EntityContext, IRoutingHttpContext
    {
        /// <summary>
        /// Each thread has its own context. The field starts null on every thread and is made on
        /// first use in Current.
        /// </summary>
        [ThreadStatic]
        private static ServiceContext _Current;

        public ServiceContext()
        {
        }

        /// <summary>A context over a database context that the caller opened and disposes.</summary>
        public ServiceContext(IFormsEntities dbContext) : base(dbContext)
        {
        }

        /// <summary>The context of the current thread, made on first use.</summary>
        public static ServiceContext Current
        {
            get { return _Current ?? (_Current = new ServiceContext()); }
        }

        /// <summary>Ends the context's work (the background routing it served): it is disposed with what it holds.</summary>
        public void Detach()
        {
            // Only the thread's current context is cleared; any other context is just disposed.
            if (ReferenceEquals(_Current, this))
            {
                _Current = null;
            }
            Dispose();
        }

        /// <summary>
        /// Reloads the entities this context holds from the database, whose values win (after work done through other
        /// contexts, as the data maintenance's purges are).
        /// </summary>
        public void RefreshUsingStoreData()
        {
            if (_dbContext == null)
            {
                return;
            }
            ObjectContext objectContext = _dbContext.ConvertToObjectContext();
            // Added entries have no stored row to reload, and relationship entries carry no
            // entity, so both are left out.
            var entities = objectContext.ObjectStateManager.GetObjectStateEntries(EntityState.Modified | EntityState.Unchanged)
                .Where(e => !e.IsRelationship && e.Entity != null).Select(e => e.Entity).ToList();
            // With StoreWins, unsaved changes to modified entities are discarded.
            objectContext.Refresh(RefreshMode.StoreWins, entities);
        }
    }
}
